/*
 * Serves a small HTTP listing of the .apk packages found in one folder. Main scans the folder once
 * at start into the pipe-separated string `files`, then accepts TCP connections forever and hands
 * each socket to dowork on its own thread. dowork reads one request and answers only a path
 * containing "/ind.py" that has a single query parameter. The answer is HTML fragments for every
 * package, or only for those whose names contain the search term. `files` is written only before
 * the accept loop starts, so the worker threads only read it.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.IO;

namespace netlist
{
    class Program
    {
        private static int port = 8080;
        /// <summary>
        /// Default folder, replaced by the first command-line argument in Main.
        /// </summary>
        private static string apkfolder = @"D:\apk\";
        static TcpListener myhttplistener;
        /// <summary>
        /// Receives the accepted Socket boxed as object, as ParameterizedThreadStart requires, and
        /// closes it before returning.
        /// </summary>
        static void dowork(object socke)
        {
            Socket sock = (Socket)socke;
            byte[] bytes = new byte[1024];
            try
            {
                // A single Receive of at most 1024 bytes, so a request that is longer or split
                // across packets is seen only in part.
                sock.Receive(bytes, bytes.Length, 0);
            }
            catch (SocketException)
            {
                // The client reset or dropped the connection before its request came.
                sock.Close();
                return;
            }
            // The whole 1024-byte buffer is decoded, unused bytes included. Only the text before
            // " HTTP" is read afterwards, so the tail does not matter.
            string requestData = Encoding.UTF8.GetString(bytes);

            string returndata="";

            int pathstart = requestData.IndexOf("/");

            int pathend = requestData.IndexOf(" HTTP");

            // The path runs from the first '/' to the first " HTTP", the space before the version.
            // A term is URL-encoded and holds no space, so a term such as "HTTP" is kept whole.
            if (pathstart < 0 || pathend < pathstart)
            {
                sock.Close();
                return;
            }

            string reqfile = requestData.Substring(pathstart, pathend - pathstart);

            // The test finds "/ind.py" anywhere in the path, so a longer path such as "/x/ind.py"
            // also counts.
            if (reqfile.IndexOf("/ind.py")>= 0)
            {
                string[] pathparts = reqfile.Split('?');

                if (pathparts.Length < 2)
                {
                    sock.Close();
                    return;
                }

                // A query with several parameters gets no answer, and the name of the single
                // parameter is never checked, so only its value matters.
                if (pathparts[1].IndexOf('&') == -1)
                {

                    // For "/ind.py?q=QQ%20Music", pathparts[1] is "q=QQ%20Music" and queryparts[1]
                    // is "QQ%20Music", which is decoded below to "QQ Music". A value that holds
                    // its own '=' is cut at it.
                    string[] queryparts = pathparts[1].Split('=');

                    if (queryparts.Length < 2)
                    {
                        sock.Close();
                        return;
                    }

                    string encodedname = queryparts[1].Trim();
                    string fhappname;
                    fhappname = System.Web.HttpUtility.UrlDecode(encodedname);

                    Console.WriteLine(fhappname);

                    // Main appends '|' after each name, so the split ends with an empty entry. For
                    // "a.apk|b.apk|" the array is ["a.apk","b.apk",""], and the loops stop at
                    // Length - 1 to skip it.
                    string[] apknames = files.Split('|');

                    // The keyword is matched after trimming and lowercasing, so "AllApps" also
                    // lists everything.
                    if (fhappname.Trim().ToLower() == "allapps")
                    {
                        for (int i = 0; i < apknames.Length - 1; i++)
                        {
                            // The size comes from the same folder that Main scanned.
                            FileInfo apkfile = new FileInfo(Path.Combine(apkfolder, apknames[i]));
                            // A package deleted or renamed since the start is left out.
                            if (!apkfile.Exists)
                            {
                                continue;
                            }
                            returndata += "<dd class=\"dd_lm\"><div class=\"icon_ctn\">";

                            returndata += "<img class=\"icon\" src=\"icons/";

                            // The icon is expected at icons/<package file name>.png, relative to
                            // the page, and the download button navigates to the package name
                            // itself.
                            returndata += apknames[i] + ".png";

                            returndata += "\" width=\"48\" height=\"48\"> </div><div class=\"btn btn_lm\" onclick=\"javascript:window.location.href='";

                            returndata += apknames[i] + "';\" ";

                            returndata += ">免费下载</div><div class=\"txt_ctn\"><div class=\"name name_lm\">";

                            returndata += apknames[i];

                            returndata += "</div><div style=\"margin:10px\"><div class=\"info info_lm\">";

                            // Integer division gives whole megabytes, rounded down: 5,242,880
                            // bytes gives "5", and anything under 1,048,576 bytes gives "0".
                            returndata += (apkfile.Length / 1024 / 1024).ToString();

                            returndata += "M</div></div><div class=\"info info_lm\">";

                            returndata += "</div> </div></dd>";
                        }
                        string httpheader;

                        httpheader = "HTTP/1.0 200 OK\r\n";
                        httpheader += "Server:diy ser \r\n";
                        httpheader += "Content-Type:text/html;charset=utf-8\r\n";
                        httpheader += "Accept-Ranges:byte\r\n";
                        // Content-length counts UTF-8 bytes, not characters, because the markup
                        // holds Chinese text that takes three bytes per character.
                        httpheader += "Content-length:" + Encoding.UTF8.GetBytes(returndata).Length + "\r\n\r\n";

                        string httppage = httpheader + returndata;

                        sock.Send(Encoding.UTF8.GetBytes(httppage), Encoding.UTF8.GetBytes(httppage).Length, 0);
                        sock.Close();

                        Console.WriteLine("Request Success！");
                        Thread.CurrentThread.Abort();
                    }
                    else
                    {
                        for (int i = 0; i < apknames.Length - 1; i++)
                        {
                            // A case-insensitive substring test, so "music" matches "QQMusic.apk".
                            // An empty term, as from "q=", matches every package.
                            if (apknames[i].ToLower().IndexOf(fhappname.ToLower()) >= 0)
                            {
                                FileInfo apkfile = new FileInfo(Path.Combine(apkfolder, apknames[i]));
                                if (!apkfile.Exists)
                                {
                                    continue;
                                }
                                returndata += "<dd class=\"dd_lm\"><div class=\"icon_ctn\">";

                                returndata += "<img class=\"icon\" src=\"icons/";

                                returndata += apknames[i] + ".png";

                                returndata += "\" width=\"48\" height=\"48\"> </div><div class=\"btn btn_lm\" onclick=\"javascript:window.location.href='";

                                returndata += apknames[i] + "';\" ";

                                returndata += ">免费下载</div><div class=\"txt_ctn\"><div class=\"name name_lm\">";

                                returndata += apknames[i];

                                returndata += "</div><div style=\"margin:10px\"><div class=\"info info_lm\">";

                                returndata += (apkfile.Length / 1024 / 1024).ToString();

                                returndata += "M</div></div><div class=\"info info_lm\">";

                                returndata += "</div> </div></dd>";
                            }
                        }


                        string httpheader;

                        httpheader = "HTTP/1.0 200 OK\r\n";
                        httpheader += "Server:diy ser \r\n";
                        httpheader += "Content-Type:text/html;charset=utf-8\r\n";
                        httpheader += "Accept-Ranges:byte\r\n";
                        httpheader += "Content-length:" + Encoding.UTF8.GetBytes(returndata).Length + "\r\n\r\n";

                        string httppage = httpheader + returndata;

                        sock.Send(Encoding.UTF8.GetBytes(httppage), Encoding.UTF8.GetBytes(httppage).Length, 0);
                        sock.Close();

                        Console.WriteLine("Request Success！");
                        Thread.CurrentThread.Abort();
                    }
                }
            }

            // Reached when the path lacks "/ind.py" or the query has more than one parameter, and
            // the socket is closed without a reply.
            sock.Close();
        }

        /// <summary>
        /// Pipe-separated package file names, each followed by '|', filled once in Main.
        /// </summary>
        private static string files = "";
        static void Main(string[] args)
        {

            // The listener starts before the folder is read, so connections can queue during the
            // scan and are accepted only once the loop below begins.
            myhttplistener = new TcpListener(port);
            myhttplistener.Start();

            if (args.Length > 0)
            {
                apkfolder = args[0];
            }
            DirectoryInfo folder = new DirectoryInfo(apkfolder);

            // Only the top folder is searched, and names are stored without their folder, so
            // dowork rejoins them with apkfolder.
            FileInfo[] fileInfo = folder.GetFiles("*.apk");

            if (fileInfo.Length > 0)
            {
                foreach (FileInfo NextFile in fileInfo)  //遍历文件
                {
                    files += NextFile.Name + "|";
                }
            }

            while (true)
            {
                Socket socket= myhttplistener.AcceptSocket();
                // Each connected socket gets a new thread, with no limit on how many run at once.
                if (socket.Connected)
                {
                    Thread thread = new Thread(new ParameterizedThreadStart(dowork));
                    thread.Start(socket);
                }
            } 
        }
    }

}
