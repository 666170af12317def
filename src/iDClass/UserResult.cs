using System;
using System.Runtime.Serialization;

namespace Briledex.iDClass.Result
{
    /// <summary>
    /// One page of load_users. TotalUsers is the clock's total, not the length of this page.
    /// </summary>
    [DataContract]
    public class UserResult : StatusResult
    {
        [DataMember(Name = "users")] public User[] ListUsers;
        [DataMember(Name = "total")] public int TotalUsers;

        public void AddUsers(User[] usrs)
        {
            int n = ListUsers.Length;
            Array.Resize(ref ListUsers, n + usrs.Length);
            usrs.CopyTo(ListUsers, n);
        }

        public void Add(User usr)
        {
            AddUsers(new User[] { usr });
        }
    }
}
