/*
 * Sends commands as HTTPS POST requests to a device's ".fcgi" endpoints and turns the JSON replies
 * into typed result objects. The static constructor first loads debug, logging, log-file and
 * timeout settings from app settings. Every method then shares those static values and the Log
 * helper, which appends timestamped lines to a file. SendJson builds the URL from a host, an
 * optional port, a command name and query parameters, serializes the body, and parses the reply,
 * treating AFDRequest replies as raw text. HtmlJson builds the same request as raw HTTP text
 * without sending it, JsonFrom parses bytes received elsewhere, and RequestTemplate posts raw
 * bytes and returns a decoded template.
 */
using Briledex.iDClass;
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Briledex
{
    public class RestJSON
    {
        public const string DefaultEncoding = "ISO-8859-1";
        /// <summary>
        /// Built once at type initialization from DefaultEncoding. AFD replies are decoded with it,
        /// and HtmlJson and JsonFrom use it to read text.
        /// </summary>
        public static readonly Encoding DefaultEncode = Encoding.GetEncoding(DefaultEncoding);
        public static bool EnableDebug = true;
        public static bool WriteLog = true;
        /// <summary>
        /// Copied into every request's Timeout and can be replaced through the idclass_timeout
        /// setting.
        /// </summary>
        public static int TimeOut = 30000; //ms
        public static string LogFile = "log-EvmeLin-iDClass.txt";
        /// <summary>
        /// Only RequestTemplate writes this. Because it is one shared static, concurrent template
        /// requests overwrite each other's value.
        /// </summary>
        public static int LastQuality = 0;
        /// <summary>
        /// Runs once, before the first use of the class. A missing key leaves the field default in
        /// place, but a key that fails Boolean.TryParse sets the flag to false, because TryParse
        /// writes false to its out argument on failure.
        /// </summary>
        static RestJSON()
        {
            Briledex.SSLValidator.OverrideValidation();
            string a = System.Configuration.ConfigurationManager.AppSettings["idclass_debug"];
            if (a != null) Boolean.TryParse(a, out EnableDebug);
            a = System.Configuration.ConfigurationManager.AppSettings["idclass_log"];
            if (a != null) Boolean.TryParse(a, out WriteLog);
            a = System.Configuration.ConfigurationManager.AppSettings["idclass_log_file"];
            if (a != null) LogFile = a;
            a = System.Configuration.ConfigurationManager.AppSettings["idclass_timeout"];
            if (a != null) TimeOut = Briledex.Util.GetInt(a);
        }

        public static void Log(string logMessage)
        {
            // Logging is skipped completely when WriteLog is false, so callers can log freely
            // without checking the flag.
            if (!WriteLog) return;
            // Any I/O error, such as a locked or unwritable file, is swallowed, so logging never
            // makes a request fail. The file is opened and closed on every call.
            try
            {
                FileInfo aFile = new FileInfo(LogFile);
                using (StreamWriter w = aFile.AppendText())
                {
                    w.WriteLine("{0:dd/MM/yyyy HH:mm:ss} {1}", DateTime.Now, logMessage);
                    w.Close();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Posts cCMD unchanged to a URL the caller has already built, with no URL building and no
        /// error handling. A WebException from GetResponse, such as one raised for a non-success
        /// status, reaches the caller directly.
        /// </summary>
        public static string SendJsonSimple(string cURL, string cCMD)
        {
            Log($"{cURL} => {cCMD}");
            var request = (HttpWebRequest)WebRequest.Create(cURL);
            request.ServerCertificateValidationCallback = Briledex.SSLValidator.ValidateCertificate;
            request.Timeout = TimeOut;
            request.ContentType = "application/json";
            request.Method = "POST";
            using (var sw = new StreamWriter(request.GetRequestStream()))
            {
                sw.Write(cCMD);
            }
            String result = null;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                using (var sr = new StreamReader(response.GetResponseStream()))
                {
                    result = sr.ReadToEnd();
                }
            }
            if (result == null) Log("Result => null");
            else
                Log($"Result => {result}");

            return result;
        }

        /// <summary>
        /// Casts the untyped result. For an AFDRequest whose tpResult is not an AFD result type,
        /// the untyped method returns a string, so this cast only succeeds when T is string or
        /// object.
        /// </summary>
        public static T SendJson<T>(string cIP, object objSend,  string session = "", int port = 443, bool mode671 = false, string query_params = null)
        {
            return (T)SendJson(cIP, objSend, typeof(T), session, port, mode671, query_params);
        }

        public static Object SendJson(string cIP, object objSend, Type tpResult, string session = "", int port = 443, bool mode671 = false, string query_params = null)
        {
            Object objResult;
            try
            {
                string cURL;
                if (!cIP.StartsWith("https://"))
                {
                    cURL = "https://" + cIP;
                    if (!cURL.EndsWith("/") && !cURL.Contains("?"))
                        cURL += "/";
                }
                else if (!cIP.EndsWith("/") && !cIP.Contains("?"))
                    cURL = cIP + "/";
                else
                    cURL = cIP;
                if (port != 443 && port > 0 && cURL.Split(':').Length - 1 < 2)
                {
                    if (cURL.Split('/').Length - 1 > 2)
                    {
                        //Has subpath
                        int idx1 = cURL.IndexOf("//");
                        int idx2 = cURL.IndexOf('/', idx1 + 2);
                        cURL = cURL.Insert(idx2, ":" + port.ToString());
                    }
                    else if (cURL.Contains("?"))
                    {
                        int idx = cURL.IndexOf('?');
                        cURL = cURL.Insert(idx, ":" + port.ToString());
                    }
                    else
                        cURL += ":" + port.ToString();
                }
                String cData;
                // A null objSend throws here. The outer catch turns that into the generic "ERRO
                // EVMELIN" exception.
                Type tpSend = objSend.GetType();
                // When the command is a string, it names the endpoint and the body carries only
                // the session. For example, "cmd" with mode671 set and query_params "a=1" gives
                // ".../cmd.fcgi?mode=671&a=1".
                if (tpSend == typeof(string))
                {
                    cURL += objSend?.ToString() + ".fcgi";
                    if (mode671 || query_params != null)
                        cURL += "?";
                    if (mode671) cURL += "mode=671";
                    if (query_params != null)
                    {
                        if (mode671)
                            cURL += "&";
                        cURL += query_params;
                    }
                    if (String.IsNullOrEmpty(session))
                        cData = "{}";
                    else
                        cData = "{\"session\": \"" + session + "\"}";
                }
                else
                {
                    // Any other type must carry a DataContractAttribute, whose Name becomes the
                    // endpoint. Without the attribute, daSend is null and the call fails through
                    // the generic catch.
                    DataContractAttribute daSend = (DataContractAttribute)Attribute.GetCustomAttribute(tpSend, typeof(DataContractAttribute));
                    cURL += daSend.Name + ".fcgi";

                    if (mode671 || query_params != null)
                        cURL += "?";
                    if (mode671) cURL += "mode=671";
                    if (query_params != null)
                    {
                        if (mode671)
                            cURL += "&";
                        cURL += query_params;
                    }
                    // The session is injected only into types derived from SessionRequest.
                    // IsSubclassOf returns false for SessionRequest itself.
                    if (!string.IsNullOrEmpty(session) && tpSend.IsSubclassOf(typeof(SessionRequest)))
                        ((SessionRequest)objSend).Session = session;

                    using (MemoryStream ms = new MemoryStream())
                    {
                        new DataContractJsonSerializer(tpSend).WriteObject(ms, objSend);
                        ms.Position = 0;
                        using (StreamReader reader = new StreamReader(ms))
                        {
                            cData = reader.ReadToEnd();
                        }
                    }
                }
                Log("URL: " + cURL);
                // The body of a ConnectRequest is not logged, so login data never reaches the log
                // file.
                if (tpSend == typeof(ConnectRequest))
                    Log("Enviando dados de login...");
                else
                    Log("Enviando: " + cData);

                var request = (HttpWebRequest)WebRequest.Create(cURL);
                request.ServerCertificateValidationCallback = Briledex.SSLValidator.ValidateCertificate;
                request.Timeout = TimeOut;
                request.ContentType = "application/json";
                request.Method = "POST";
                // Sends the body at once instead of waiting for a 100-Continue reply.
                request.ServicePoint.Expect100Continue = false;

                using (var sw = new StreamWriter(request.GetRequestStream()))
                {
                    sw.Write(cData);
                }

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // The reply is read as text only when it has to be logged or trimmed.
                    // Otherwise it is deserialized straight from the stream. Byte-order-mark
                    // detection is off, so the chosen encoding is always used.
                    if (tpSend == typeof(AFDRequest) || EnableDebug)
                    {
                        Encoding encoding = tpSend == typeof(AFDRequest) ? DefaultEncode : Encoding.UTF8;
                        using (StreamReader reader = new StreamReader(response.GetResponseStream(), encoding, false))
                        {
                            string cResponse = reader.ReadToEnd();
                            Log("LastResult: " + cResponse);
                            if (tpSend == typeof(AFDRequest))
                            {
                                Log("AFDRequest");
                                // AFD text loses its last line, or has that line moved to the
                                // front when NSR is 0 and Data2 is null. For "ab\r\ncd\r\nxy\r\n",
                                // idx2 is 11 and idx1 is 7. The front-moving case gives
                                // "xy\r\nab\r\ncd", and the other case gives "ab\r\ncd". Fewer
                                // than two usable line breaks give an empty result.
                                int idx2 = cResponse.LastIndexOf('\n');
                                int idx1 = idx2 > 0 ? cResponse.LastIndexOf('\n', idx2 - 1) : -1;
                                string cAFD;
                                if (idx1 > 0 && idx2 > 0)
                                {
                                    if (((AFDRequest)objSend).NSR == 0 && ((AFDRequest)objSend).Data2 == null)
                                    {
                                        cAFD = cResponse.Substring(idx1 + 1, idx2 - idx1) + cResponse.Substring(0, idx1 - 1);
                                    }
                                    else
                                    {
                                        cAFD = cResponse.Substring(0, idx1 - 1);
                                    }
                                }
                                else
                                    cAFD = "";
                                // Replaces the logged text with a length summary so the whole AFD
                                // text is not written to the log. The early returns below skip the
                                // StatusResult fix-up and the final "END" log.
                                cResponse = "afd:" + cAFD.Length;
                                Log("New-LastResult: " + cResponse);

                                if (tpResult == typeof(AFDResultLines))
                                {
                                    return new AFDResultLines(cAFD);
                                }
                                else if (tpResult == typeof(AFDResultString))
                                {
                                    return new AFDResultString(cAFD);
                                }
                                else return cAFD;
                            }

                            Log(tpResult.Name);
                            var jsonObj = new DataContractJsonSerializer(tpResult);
                            using (var jsonReader = new MemoryStream())
                            {
                                // The text is encoded back to UTF-8 bytes because the serializer
                                // reads from a stream, not from a string.
                                byte[] jsonReadData = Encoding.UTF8.GetBytes(cResponse);
                                jsonReader.Write(jsonReadData, 0, jsonReadData.Length);
                                jsonReader.Position = 0;
                                objResult = jsonObj.ReadObject(jsonReader);
                                Log("END PARSE");
                            }
                        }
                    }
                    else
                        objResult = new DataContractJsonSerializer(tpResult).ReadObject(response.GetResponseStream());
                }
                //Check if status parameter is present
                if (tpResult == typeof(StatusResult) || tpResult.IsSubclassOf(typeof(StatusResult)))
                {
                    //The StatusResult with coderr and erros arrays are already filled,
                    //it's necessary to fill only the Codigo and Status fields
                    //if it's 0 and null, means the request was corrected received and SUCCESS
                    if (((StatusResult)objResult).Codigo == 0 && ((StatusResult)objResult).Status == null)
                    {
                        ((StatusResult)objResult).Codigo = 200;
                        ((StatusResult)objResult).Status = "OK";
                        Log("OK");
                    }
                }
                else
                    Log(tpResult.Name);
                Log("END");
            }
            catch (Exception ex)
            {
                //Workaround to get 401 status code
                WebException webEx = null;
                // Unwraps the WebException whether it was thrown directly or wrapped one level
                // deep in InnerException.
                if (ex is WebException)
                    webEx = (WebException)ex;
                else if (ex.InnerException != null && ex.InnerException is WebException)
                    webEx = (WebException)ex.InnerException;
                if (webEx != null)
                {
                    Log("ERRO HTTP: " + webEx.Message + "\r\n" + webEx.StackTrace);
                    // Without a response, as after a timeout or a failed connection, there is no
                    // body to inspect, so the WebException is rethrown.
                    if (webEx.Response != null)
                    {
                        var errorResponse = (HttpWebResponse)webEx.Response;
                        String resposta = null;
                        using (StreamReader streamReader = new StreamReader(errorResponse.GetResponseStream()))
                        {
                            resposta = streamReader.ReadToEnd();
                        }
                        // A 401 reply is never parsed. It always becomes an exception that carries
                        // the reply body.
                        if (errorResponse.StatusCode == HttpStatusCode.Unauthorized)
                            throw new Exception("Erro Unauthorized: " + resposta);
                        Log(resposta);
                        // A JSON error body that parses as tpResult is returned as a normal
                        // result. The 200/"OK" defaulting in the try block does not run for it.
                        if (resposta.Contains("{"))
                        {
                            //Try to decode message anyway
                            try
                            {
                                DataContractJsonSerializer serializer = new DataContractJsonSerializer(tpResult);
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    byte[] data = Encoding.UTF8.GetBytes(resposta);
                                    ms.Write(data, 0, data.Length);
                                    ms.Position = 0;
                                    objResult = serializer.ReadObject(ms);
                                }
                            }
                            catch (Exception)
                            {
                                // When the error body is not valid tpResult JSON, the exception
                                // carries the body and wraps the original error.
                                throw new Exception("JS ERRO: " + resposta, ex);
                            }
                        }
                        else
                            throw new Exception("ERRO: " + resposta, ex);
                    }
                    else
                        throw webEx;
                }
                else
                {
                    // Covers failures outside HTTP, such as a null objSend, a missing
                    // DataContractAttribute or a JSON parse error on a success reply.
                    Log("ERRO: " + ex.Message + "\r\n" + ex.StackTrace);
                    throw new Exception("ERRO EVMELIN", ex);
                }
            }
            return objResult;
        }

        /// <summary>
        /// Builds the raw request text (request line, headers and body) without sending it.
        /// Failures come back as an "ERRO: ..." string instead of an exception.
        /// </summary>
        public static string HtmlJson(object objSend, string session = "")
        {
            try
            {
                string cURL;
                String cData = "{}";
                Type tpSend = objSend.GetType();
                if (tpSend == typeof(string))
                {
                    cURL = "POST /" + objSend?.ToString() + ".fcgi HTTP/1.1\r\n";
                    if (!String.IsNullOrEmpty(session))
                        cData = "{\"session\": \"" + session + "\"}";
                }
                else
                {
                    DataContractAttribute daSend = (DataContractAttribute)Attribute.GetCustomAttribute(tpSend, typeof(DataContractAttribute));
                    cURL = "POST /" + daSend.Name + ".fcgi HTTP/1.1\r\n";
                    if (!string.IsNullOrEmpty(session) && tpSend.IsSubclassOf(typeof(SessionRequest)))
                        ((SessionRequest)objSend).Session = session;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        new DataContractJsonSerializer(tpSend).WriteObject(ms, objSend);
                        ms.Position = 0;
                        // Reading the serializer's UTF-8 bytes as ISO-8859-1 maps each byte to one
                        // character, so cData.Length equals the byte count used for Content-Length
                        // below.
                        using (StreamReader reader = new StreamReader(ms, DefaultEncode))
                        {
                            cData = reader.ReadToEnd();
                        }
                    }
                }

                cURL += "Content-Length: {0}\r\nContent-Type: application/json;charset=UTF-8\r\n\r\n{1}";
                // cData is passed as a format argument, so braces inside the JSON do not disturb
                // String.Format.
                return String.Format(cURL, cData.Length, cData);
            }
            catch (Exception ex)
            {
                return "ERRO: " + ex.Message;
            }
        }

        /// <summary>
        /// Parses the slice of bt that starts at index and spans size bytes. A size of -1 becomes
        /// bt.Length, so a nonzero index needs an explicit size.
        /// </summary>
        public static T JsonFrom<T>(byte[] bt, int index = 0, int size = -1)
        {
            Type tpResult = typeof(T);
            if (size == -1)
                size = bt.Length;
            Object objResult;
            using (MemoryStream ms = new MemoryStream(bt, index, size))
            {
                // AFD result types and string are treated as text. One leading line break is
                // removed, a final line containing ".txt" is dropped, and one trailing line break
                // is removed.
                if (tpResult == typeof(AFDResultLines) || tpResult == typeof(AFDResultString) || tpResult == typeof(string))
                {
                    using (StreamReader reader = new StreamReader(ms, DefaultEncode))
                    {
                        string cResponse = reader.ReadToEnd();
                        if (cResponse.StartsWith("\r\n"))
                            cResponse = cResponse.Substring(2);
                        else if (cResponse.StartsWith("\n"))
                            cResponse = cResponse.Substring(1);
                        //detach any remains of Hex File part
                        int idx = cResponse.LastIndexOf('\n');
                        // Cutting at idx - 1 also removes the '\r' before the '\n'. For example,
                        // "A\r\nB\r\nfile.txt" has idx 5 and becomes "A\r\nB".
                        if (idx != -1 && cResponse.Substring(idx).Contains(".txt"))
                            cResponse = cResponse.Substring(0, idx - 1);
                        //trim using line terminator because string does not show
                        if (cResponse.EndsWith("\r\n"))
                            cResponse = cResponse.Substring(0, cResponse.Length - 2);
                        else if (cResponse.EndsWith("\n"))
                            cResponse = cResponse.Substring(0, cResponse.Length - 1);
                        if (tpResult == typeof(AFDResultLines))
                        {
                            objResult = new AFDResultLines(cResponse);
                        }
                        else if (tpResult == typeof(AFDResultString))
                        {
                            objResult = new AFDResultString(cResponse);
                        }
                        else objResult = cResponse;
                    }
                }
                else
                {
                    // Every other type is deserialized directly from the slice as UTF-8 JSON.
                    var jsonObj = new DataContractJsonSerializer(tpResult);
                    objResult = jsonObj.ReadObject(ms);
                }
            }
            //Check if status parameter is present
            if (tpResult == typeof(StatusResult) || tpResult.IsSubclassOf(typeof(StatusResult)))
            {
                //The StatusResult with coderr and erros arrays are already filled,
                //it's necessary to fill only the Codigo and Status fields
                //if it's 0 and null, means the request was corrected received and SUCCESS
                if (((StatusResult)objResult).Codigo == 0 && ((StatusResult)objResult).Status == null)
                {
                    ((StatusResult)objResult).Codigo = 200;
                    ((StatusResult)objResult).Status = "OK";
                }
            }
            // The same 200/"OK" defaulting as in SendJson is applied before the cast, so a zero
            // Codigo with a null Status reads as success.
            return (T)objResult;

        }

        /// <summary>
        /// cURL must be a base URL without a trailing slash, because the endpoint path is appended
        /// with its own "/". Session, width and height travel in the query, and the body is bt as
        /// raw octets. There is no logging or error handling, so request failures reach the caller.
        /// </summary>
        public static byte[] RequestTemplate(string cURL, byte[] bt, int width, int height, string session)
        {
            cURL += "/template_extract.fcgi?session=" + session + "&width=" + width + "&height=" + height;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(cURL);
            request.ServerCertificateValidationCallback = Briledex.SSLValidator.ValidateCertificate;
            request.Timeout = TimeOut;
            request.ContentType = "application/octet-stream";
            request.Method = "POST";
            using (var rs = request.GetRequestStream())
            {
                rs.Write(bt, 0, bt.Length);
            }
            TemplateResult response;
            using (var httpResponse = (HttpWebResponse)request.GetResponse())
            {
                response = (TemplateResult)new DataContractJsonSerializer(typeof(TemplateResult)).ReadObject(httpResponse.GetResponseStream());
                // Stores the quality of the latest extraction for callers to read after this call
                // returns.
                LastQuality = response.Qualidate;
            }
            // A null or malformed Template makes Convert.FromBase64String throw.
            return Convert.FromBase64String(response.Template);
        }
    }
}
