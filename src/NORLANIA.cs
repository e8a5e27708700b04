/*
 * Exports static entry points that a native trading terminal calls through P/Invoke-style
 * marshalling, plus the HTTP client and JSON shapes they use. WebClientHttpGetResponse is the hub.
 * Its first call records the data folder and starts a background font install. After that,
 * "url*folder" input queues a history download, and "url!body" input sends a synchronous POST. A
 * history download goes through GetDataFromServerLocal, then CategorizeDataLocal, then
 * SaveOutlookDataLocal, which append per-symbol CSV lines under the shared NORLANIA_DATA_FOLDER.
 * Log derives its own folder from that same static path, so logging only works once the data
 * folder has been set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Reflection;

namespace GalleMex
{
    public class NORLANIA
    {
        /// <summary>
        /// Shared by every method as a path prefix with no separator added, so it must end with a
        /// directory separator. Log also derives the log folder from it by replacing "DATA" with
        /// "LOG".
        /// </summary>
        private static string NORLANIA_DATA_FOLDER;
        /// <summary>
        /// These four names match the file-name suffixes that SaveOutlookDataLocal writes.
        /// </summary>
        private const String LOTS = "LOTS";
        private const String LOTSPERC = "LOTSPERC";
        private const String POSITIONS = "POSITIONS";
        private const String POSITIONSPERC = "POSITIONSPERC";
        /// <summary>
        /// SetLastError = true lets InstallFont read the Win32 error code with
        /// Marshal.GetLastWin32Error immediately after a failed call.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "AddFontResourceW", SetLastError = true)]
        public static extern int AddFontResource([MarshalAs(UnmanagedType.LPWStr)][In] string lpFileName);
        /// <summary>
        /// Set only after a successful AddFontResource, so a failed attempt can be tried again by a
        /// later InstallFont call.
        /// </summary>
        private static bool FontInstalled = false;
        /// <summary>
        /// Guards the one-time setup at the top of WebClientHttpGetResponse.
        /// </summary>
        private static bool Init = false;
        private static int retries = 0;
        private static int max_retries = 4;
        private static readonly object LogLock = new object();

        /// <summary>
        /// Runs on its own background thread, so the caller returns at once and the thread cannot
        /// keep the process alive. Every outcome, including each exception in an InnerException
        /// chain, is only written to the log.
        /// </summary>
        public static void InstallFont()
        {
            Thread t = new Thread(new ThreadStart(delegate
            {
                Thread.CurrentThread.IsBackground = true;
                // Plain concatenation, so the font file lands directly inside the data folder.
                var path = NORLANIA_DATA_FOLDER + @"Segoe UI Bold.ttf";
                var url = "http://fontsfree.net//wp-content/fonts/basic/sans-serif/FontsFree-Net-Segoe-UI-Bold.ttf";
                try
                {
                    // If the font file already exists from an earlier run, both the download and
                    // AddFontResource are skipped, and FontInstalled stays false.
                    if (!FontInstalled && !File.Exists(path))
                    {

                        using (var client = new WebClient())
                        {
                            Log("Making Request : " + url);
                            client.DownloadFile(url, path);
                        }
                        // AddFontResource returns the number of fonts added, so a result of zero
                        // is treated as failure.
                        int result = AddFontResource(path);
                        // The error code must be read before any other Win32 call can overwrite
                        // it.
                        var error = Marshal.GetLastWin32Error();

                        if (result == 0)
                        {
                            Log(new Win32Exception(error).Message);
                            Log("Font Install Failed : " + path);
                            return;
                        }
                        FontInstalled = true;
                        Log("Font Installed : " + path);
                    }
                }
                catch (Exception ex)
                {
                    // Logs the outer message and then each inner exception message in turn.
                    while (ex != null) { Log(ex.Message); ex = ex.InnerException; }
                }
            }));
            t.Start();
        }

        /// <summary>
        /// Call this before any type from an embedded assembly is first needed, because the handler
        /// only runs when normal assembly loading fails. For a request naming assembly Foo, it
        /// looks for the manifest resource "GalleMex.Foo.dll".
        /// </summary>
        public static void EmbedDll()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (object sender, ResolveEventArgs args) =>
            {
                String dllName = "GalleMex.";
                // AssemblyName strips version, culture and key details from the full display name,
                // leaving only the simple name.
                dllName += new AssemblyName(args.Name).Name + ".dll";
                using (Stream assemblyStream = Assembly.GetExecutingAssembly()
                       .GetManifestResourceStream(dllName))
                {
                    // Returning null lets the runtime continue with its normal failure path for
                    // assemblies that are not embedded.
                    if (assemblyStream == null)
                        return null;
                    Byte[] assemblyData = new Byte[assemblyStream.Length];
                    // A single Read call fills the buffer, which is sized from the stream length.
                    assemblyStream.Read(assemblyData, 0, assemblyData.Length);
                    return Assembly.Load(assemblyData);
                }
            };
        }

        #region dll_exports

        /// <summary>
        /// The return value is marshalled back as a wide string. The input selects the mode: "A*B"
        /// treats A as the history URL and B as the data folder, while "A!B" posts B as the body to
        /// URL A.
        /// </summary>
        [return:MarshalAs(UnmanagedType.LPWStr)]
        public static String WebClientHttpGetResponse([MarshalAs(UnmanagedType.LPWStr)] String _url) {
            // Runs only on the first call. The folder is assigned before the Log call so that this
            // very first log line already has a folder to go to.
            if (!Init)
            {
                // Split('*')[1] takes only the text between the first and second '*'.
                if (_url.Contains("*")) NORLANIA_DATA_FOLDER = _url.Split('*')[1];
                Log("Initializing dll environment");
                InstallFont();
                Init = true;
            }

            // In history mode, the method returns as soon as the download is queued, and the file
            // work happens later on a pool thread. If splitting throws, the exception is logged
            // and execution falls through to the '!' check below.
            if (_url.Contains("*"))
            {
                try
                {
                    var _split = _url.Split('*');
                    var _actualUrl = _split[0];
                    var _folder = _split[1];
                    NORLANIA_DATA_FOLDER = _folder;
                    GetDataFromServerLocal(_actualUrl);
                    // This text only reports that the download was queued. Success or failure is
                    // signalled later through the CSV files and web_status.csv.
                    return "DOWNLOADING HISTORY FROM SERVER : "+ _actualUrl + " TO FILE : " + _folder + " ";
                }
                catch (Exception ex)
                {
                    Log(ex.Message);
                }
            }

            string result = "CALL FAILED";
            // Both the '*' and '!' forms are checked, so input with neither separator ends here.
            // For "A!B!C", only A and B are used.
            if (!_url.Contains("!"))
            {
                return "INCOMPLETE URL PARAMETERS";
            }
            var _url_part_1 = _url.Split('!')[0];
            var _url_part_2 = _url.Split('!')[1];
            // With _methodType set to "1", the UploadString branch below is the one that runs.
            var _methodType = "1";

            if (_methodType == "0")
            {
                try
                {
                    if(String.IsNullOrEmpty(_url_part_1))
                    {
                        return "URL is EMPTY";
                    }
                    Log("Making Request : " + _url_part_1);
                    result = new TimedWebClient { Timeout = 5000 }.DownloadString(_url_part_1);
                }
                catch (WebException webex)
                {
                    Log(webex.Message);
                    return webex.Message;
                }
                catch (Exception ex)
                {
                    Log(ex.Message);
                    return "error";
                }
            }

            if (_methodType == "1")
            {
                try
                {
                    if (String.IsNullOrEmpty(_url_part_1))
                    {
                        return "URL is EMPTY";
                    }
                    Log("Making Request : " + _url_part_1);
                    // UploadString sends the body with the POST method. It blocks for up to five
                    // seconds per request, and the response text becomes the return value.
                    result = new TimedWebClient { Timeout = 5000 }.UploadString(_url_part_1, _url_part_2);
                }
                catch (WebException webex)
                {
                    Log(webex.Message);
                    return webex.Message;
                }
                catch (Exception ex)
                {
                    Log(ex.Message);
                    return "error";
                }
            }
            return result;
        }

        /// <summary>
        /// Fire-and-forget: the caller returns at once, and the raw response text replaces the file
        /// at _path once it arrives. Failures only reach the log.
        /// </summary>
        public static void getDataFromServer([MarshalAs(UnmanagedType.LPWStr)] String _url, [MarshalAs(UnmanagedType.LPWStr)] String _path)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    using (var client = new TimedWebClient())
                    {
                        client.Timeout = 18000;
                        Log("Making Request : " + _url);
                        var content = client.DownloadString(_url);
                        // WriteAllText overwrites any existing file rather than appending.
                        File.WriteAllText(_path, content);
                    }
                }
                catch (WebException ex)
                {
                    Log(ex.Message);
                }
                catch (Exception ex)
                {
                    Log(ex.Message);
                }
                finally
                {
                }
            });
        }

        /// <summary>
        /// Queues the download on the thread pool and returns immediately. The parsed result is
        /// appended to CSV files, and any failure is reported by writing web_status.csv.
        /// </summary>
        public static void GetDataFromServerLocal(String _url)
        {
            // Captured before queuing, so a later call that changes the static folder does not
            // redirect this download.
            var _folder = NORLANIA_DATA_FOLDER;
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    using (var client = new TimedWebClient())
                    {
                        client.Timeout = 18000;
                        Log("Downloading History Files");
                        Log("Making Request : " + _url);
                        var content = client.DownloadString(_url);
                        CategorizeDataLocal(content, _folder);
                        Log("Download Complete");
                    }
                }
                catch (Exception ex)
                {
                    while (ex != null) { Log(ex.Message); ex = ex.InnerException; }
                    Log("Request Failed, sending retry signal to mt4");
                    // The folder may not exist yet if the failure happened before
                    // CategorizeDataLocal created it.
                    if (!Directory.Exists(_folder))
                        Directory.CreateDirectory(_folder);
                    // Overwrites the file with the word "failed". The log calls this a retry
                    // signal for the caller, which it reads from the data folder.
                    File.WriteAllText(_folder + @"web_status.csv", @"failed");
                }
                finally
                {
                }
            });
        }

        /// <summary>
        /// Never throws. Any error, including a null folder before the first
        /// WebClientHttpGetResponse call, is swallowed by the empty catch, and that message is
        /// lost.
        /// </summary>
        private static void Log(String v)
        {
            try
            {
                // Every "DATA" substring in the path is replaced. For example, a folder ending in
                // "DATA\" logs to a sibling folder ending in "LOG\".
                var LOG_FOLDER = NORLANIA_DATA_FOLDER.Replace("DATA", "LOG");
                if (!Directory.Exists(LOG_FOLDER))
                    Directory.CreateDirectory(LOG_FOLDER);
                // The lock serialises appends from the font thread, pool threads and the caller's
                // thread onto the same log.csv file.
                lock (LogLock)
                using (StreamWriter file = new StreamWriter(LOG_FOLDER + "log.csv", true))
                {
                    file.WriteLine(DateTime.Now.ToString() + " " + v);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Expects text of the form "T1@json1!T2@json2!…", where each T is the time label copied
        /// into every CSV line. The raw text is also kept in first_response.csv. Because one try
        /// block wraps the loop, an exception in any segment (for example, null symbols) stops
        /// processing of all later segments.
        /// </summary>
        private static void CategorizeDataLocal(String text, String folder)
        {
            Log("Cataloging History Files");
            try
            {
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
                // Overwritten on each download, so it holds only the latest raw response.
                File.WriteAllText(folder + @"first_response.csv", text);
                char delimiter = '!';
                // Empty segments, such as one after a trailing '!', and segments without '@' are
                // skipped.
                String[] _outerResponse = text.Split(delimiter);
                for (int _C = 0; _C < _outerResponse.Length; _C++)
                {
                    if (_outerResponse[_C] == "")
                        continue;

                    // Only the parts before the first and second '@' are used, as the time label
                    // and the JSON.
                    if (_outerResponse[_C].Contains("@"))
                    {
                        char _delimiter = '@';
                        String[] _innerresponse = _outerResponse[_C].Split(_delimiter);
                        var _dt = _innerresponse[0];
                        var _json = _innerresponse[1];

                        JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                        // Of the deserialized fields, only symbols is read below.
                        DataRoot jsonResponse = jsSerializer.Deserialize<DataRoot>(_json);


                        var _countSymbols = jsonResponse.symbols.Count;
                        String[] _symbols = new String[_countSymbols];

                        String[] pos = new String[_countSymbols];
                        String[] posPerc = new String[_countSymbols];
                        String[] lots = new String[_countSymbols];
                        String[] lotsPerc = new String[_countSymbols];

                        if (_countSymbols > 0)
                        {
                            for (int _D = 0; _D < _countSymbols; _D++)
                            {

                                String _name = jsonResponse.symbols[_D].name;
                                double _longPercentage = jsonResponse.symbols[_D].longPercentage;
                                double _shortPercentage = jsonResponse.symbols[_D].shortPercentage;
                                double _longVolume = jsonResponse.symbols[_D].longVolume;
                                double _shortVolume = jsonResponse.symbols[_D].shortVolume;
                                double _longPositions = jsonResponse.symbols[_D].longPositions;
                                double _shortPositions = jsonResponse.symbols[_D].shortPositions;
                                double _avgLongPrice = jsonResponse.symbols[_D].avgLongPrice;
                                double _avgShortPrice = jsonResponse.symbols[_D].avgShortPrice;

                                // Lots percentages are derived from volumes rather than taken from
                                // the JSON. For example, long 3 and short 1 give 75 and 25. A zero
                                // total gives 0 for both, which avoids dividing by zero.
                                double longLotsPerc = (_shortVolume + _longVolume == 0 ? 0 : (_longVolume * 100) / (_shortVolume + _longVolume));
                                double shortLotsPerc = (_shortVolume + _longVolume == 0 ? 0 : (_shortVolume * 100) / (_shortVolume + _longVolume));
                                
                                _symbols[_D] = _name;
                                // Each line has the form "T,short,long#", with short before long.
                                // InvariantCulture keeps '.' as the decimal point, so the commas
                                // stay unambiguous as field separators.
                                pos[_D] = String.Format(CultureInfo.InvariantCulture, "{0},{1},{2}#", _dt, _shortPositions, _longPositions);
                                posPerc[_D] = String.Format(CultureInfo.InvariantCulture, "{0},{1},{2}#", _dt, _shortPercentage, _longPercentage);
                                lots[_D] = String.Format(CultureInfo.InvariantCulture, "{0},{1},{2}#", _dt, _shortVolume, _longVolume);
                                lotsPerc[_D] = String.Format(CultureInfo.InvariantCulture, "{0},{1},{2}#", _dt, shortLotsPerc, longLotsPerc);
                            }
                            SaveOutlookDataLocal(_symbols, pos, posPerc, lots, lotsPerc, folder);
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                while (ex != null) { Log(ex.Message); ex = ex.InnerException; }
            }
        }

        /// <summary>
        /// The five arrays are parallel, indexed by symbol. For each symbol, it appends one line to
        /// each of four files named "&lt;symbol&gt;_POSITIONS.csv", "_POSITIONSPERC.csv",
        /// "_LOTS.csv" and "_LOTSPERC.csv". Repeated downloads therefore build up a history over
        /// time.
        /// </summary>
        private static void SaveOutlookDataLocal(String[] pairs, String[] pos, String[] posPerc, String[] lots, String[] lotsPerc, String folder)
        {
            for (int a = 0; a < pairs.Length; a++)
            {
                // Rejecting invalid file-name characters keeps each symbol from adding path
                // separators, so every file stays inside the data folder.
                if (pairs[a] != null && pairs[a].IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    Log("Skipping invalid symbol name : " + pairs[a]);
                    continue;
                }
                // Append mode (true) creates the file on first use and then adds to its end.
                String path = folder + pairs[a] + "_POSITIONS.csv";
                using (StreamWriter file = new StreamWriter(path, true))
                {
                    file.WriteLine(pos[a]);
                }
                path = folder + pairs[a] + "_POSITIONSPERC.csv";
                using (StreamWriter file = new StreamWriter(path, true))
                {
                    file.WriteLine(posPerc[a]);
                }
                path = folder + pairs[a] + "_LOTS.csv";
                using (StreamWriter file = new StreamWriter(path, true))
                {
                    file.WriteLine(lots[a]);
                }
                path = folder + pairs[a] + "_LOTSPERC.csv";
                using (StreamWriter file = new StreamWriter(path, true))
                {
                    file.WriteLine(lotsPerc[a]);
                }
            }
        }

        // Calculator: Adds two ints
        public static int AddInteger(int Value1, int Value2)
        {
            return Value1 + Value2;
        }
        // Calculator: Adds two doubles
        public static double AddDouble(double Value1, double Value2)
        {
            return Value1 + Value2;
        }
        // Calculator: Adds two doubles and returns the sum as a string
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static string AddDoubleString(double Value1, double Value2)
        {
            // ToString uses the current culture here, so the decimal separator can differ from the
            // invariant output written to the CSV files.
            return (Value1 + Value2).ToString();
        }

        // Returns a string constant to MT4
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static String returnString([MarshalAs(UnmanagedType.LPWStr)] String Input /* unused */)
        {
            return "SEND to MT4";
        }

        // Returns a double constant
        private static double ReturnDouble2()
        {
            return 4.5;
        }

        // Returns the average of the first five items (or fewer) of the passed array
        public static double PassDoubleArray(
        [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]
                 double[] data,
                   int datasize)
        {
            // The output string is built but not returned; only the average goes back to the
            // caller.
            String output = "first five items (or less):";
            int max = 5;
            if (max > data.Length) max = data.Length;
            double avg = 0;
            for (int p = 0; p < max; p++)
            {
                output += " " + data[p].ToString();
                avg += data[p];
            }
            // With an empty array, avg stays 0 and the divisor becomes 1, so the result is 0. For
            // [2, 4, 6], the result is 12 / 3 = 4.
            if (max == 0) max = 1;
            avg /= max;

            return avg;
        }

        // pass array of double to and from C#, using by-ref
        public static double PassDoubleArrayByref(
             [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)][
              In, Out] double[] data,
             int datasize)
        {
            String output = "first five items (or less):";
            int p;
            int max = 5;
            if (max > data.Length) max = data.Length;
            double avg = 0;
            for (p = 0; p < max; p++)
            {
                output += " " + data[p].ToString();
                avg += data[p];
            }
            if (max == 0) max = 1;
            avg /= max;
            output += "\r\nData passed back to MT4: \r\n";
            for (p = 0; p < max; p++)
            {
                // Because the array is marshalled In, Out, the caller sees these changes. For [2,
                // 4, 6], the average is 4 and the array becomes [-2, 0, 2].
                data[p] -= avg; // subtracting the avarage back in the DLL
                output += " " + data[p].ToString();
            }
            return avg;
        }
        
        /// <summary>
        /// Walks the caller's pointer array in order and overwrites non-zero entries with newly
        /// allocated BSTRs. Any exception is swallowed, so the caller gets no error signal.
        /// </summary>
        public static void PassStringArrayByref(
            [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr, SizeParamIndex = 1)][
               In, Out] IntPtr[] stringPointer,
                    int datasize)
        {
            try
            {
                String[] strArr = new String[stringPointer.Length / 3];

                int i = -1;
                for (int p = 0; p < stringPointer.Length; p++)
                {
                    // Zero pointers are skipped and do not advance i, so i counts only the strings
                    // actually present.
                    if (stringPointer[p] != IntPtr.Zero)
                    {
                        i++;
                        strArr[i] = Marshal.PtrToStringAuto(stringPointer[p]);
                        // The first non-zero entry receives a fixed string. Each later entry
                        // receives its own text with "_modified by C#" appended.
                        if (i == 0)
                        {
                            // Return a BSTR to MQL4:
                            stringPointer[p] = Marshal.StringToBSTR("String returned byref from C# DLL!!!");
                        }
                        else
                        {
                            System.Security.SecureString sec = new System.Security.SecureString();

                            // The new text is copied character by character into a SecureString,
                            // which SecureStringToBSTR then turns into the returned BSTR.
                            string s = strArr[i] + "_modified by C#";
                            for (int x = 0; x < s.Length; x++)
                            {
                                char c = s[x];
                                sec.AppendChar(c);
                            }

                            // Return modified string by BSTR to MQL4:
                            stringPointer[p] = Marshal.SecureStringToBSTR(sec);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        #endregion
    }

    /// <summary>
    /// Adds a per-request timeout in milliseconds to WebClient. The default is 60000, and the
    /// callers in NORLANIA set 5000 or 18000.
    /// </summary>
    public class TimedWebClient : WebClient
    {
        public int Timeout { get; set; }

        public TimedWebClient()
        {
            this.Timeout = 60000;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var objWebRequest = base.GetWebRequest(address);
            // GetWebRequest runs for each request, so a Timeout changed between calls applies to
            // the next request.
            objWebRequest.Timeout = this.Timeout;
            return objWebRequest;
        }
    }

    /// <summary>
    /// Target type for the JavaScriptSerializer in CategorizeDataLocal. Its properties are the JSON
    /// field names the response is expected to carry.
    /// </summary>
    public class DataRoot
    {
        public bool error { get; set; }
        public String message { get; set; }
        public List<Symbol> symbols { get; set; }
        public General general { get; set; }
    }
    /// <summary>
    /// One entry per symbol. The percentage and position fields are ints, while volumes and prices
    /// are doubles.
    /// </summary>
    public class Symbol
    {
        public String name { get; set; }
        public int shortPercentage { get; set; }
        public int longPercentage { get; set; }
        public double shortVolume { get; set; }
        public double longVolume { get; set; }
        public int longPositions { get;set; }
        public int shortPositions { get; set; }
        public int totalPositions { get; set; }
        public double avgShortPrice { get; set; }
        public double avgLongPrice { get; set; }
    }
    public class General
    {
        public int demoAccountsPercentage { get; set; }
        public int realAccountsPercentage { get; set; }
        public int profitablePercentage { get; set; }
        public int nonProfitablePercentage { get; set; }
        public String fundsWon { get; set; }
        public String fundsLost { get; set; }
        public String averageDeposit { get; set; }
        public String averageAccountProfit { get; set; }
        public String averageAccountLoss { get; set; }
        public String totalFunds { get; set; }
    }
}
