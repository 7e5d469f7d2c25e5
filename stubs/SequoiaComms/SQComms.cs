// Replacement for the SequoiaComms library: finding the instrument on a serial port, listing
// and deleting its files. Written from the program's calls; the instrument's own command set is
// not known here, so the commands below are this replacement's own.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace SequoiaComms
{
    public static class SQComms
    {
        // The commands this replacement sends to the instrument, all in one place.
        internal const string ListFilesCommand = "dir\r";
        internal const string DeleteFileCommand = "del {0}\r";
        internal const string SendFileCommand = "ysend {0} {1}\r";
        internal const string WakeCommand = "\r";

        /// <summary>
        /// Every prompt ends with this, so a reply is complete once it arrives.
        /// </summary>
        internal const string PromptEnd = ":>";

        /// <summary>
        /// The offload rates ComSettings lists; YModem.GetFile picks one by its index.
        /// </summary>
        internal static readonly int[] OffloadRates = { 9600, 19200, 38400, 57600, 115200 };

        public static Action<int> numFiles;
        public static Action<int> numFilesDeleted;

        public static bool SearchForInstrument(ref SerialPort port, int[] baudRates, ref string lastCom, bool autoSearch, string[] prompt, string[] sleep)
        {
            string first = lastCom;
            List<string> names = new List<string>();
            if (!string.IsNullOrEmpty(first))
                names.Add(first);
            if (autoSearch)
                names.AddRange(SerialPort.GetPortNames().Where(name => name != first));

            foreach (string name in names)
            {
                foreach (int baud in baudRates)
                {
                    SerialPort candidate = new SerialPort(name, baud) { ReadTimeout = 1000, WriteTimeout = 1000 };
                    try
                    {
                        candidate.Open();
                        if (Probe(candidate, prompt, sleep))
                        {
                            port = candidate;
                            lastCom = name;
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        // A port that is missing, taken or failing is skipped like a silent one.
                    }
                    candidate.Close();
                    candidate.Dispose();
                }
            }
            return false;
        }

        public static bool checkForPrompt(SerialPort port, string[] prompt, string[] sleep)
        {
            if (port == null || !port.IsOpen)
                return false;
            try
            {
                return Probe(port, prompt, sleep);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool getFileNames(SerialPort port, ref List<FileStats> files)
        {
            string listing;
            try
            {
                port.DiscardInBuffer();
                port.Write(ListFilesCommand);
                listing = ReadUntil(port, new[] { PromptEnd }, 5000);
            }
            catch (Exception)
            {
                return false;
            }
            if (!listing.Contains(PromptEnd))
                return false;

            // Each file is listed on a line of its own as its name and then its size; the echo,
            // headers and the prompt do not end in a number and are passed over.
            files = new List<FileStats>();
            foreach (string line in listing.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length >= 2 && long.TryParse(fields[fields.Length - 1], NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _))
                    files.Add(new FileStats { Name = fields[0], Size = fields[fields.Length - 1] });
            }
            numFiles?.Invoke(files.Count);
            return true;
        }

        public static void deleteFiles(SerialPort port, string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                port.DiscardInBuffer();
                port.Write(string.Format(DeleteFileCommand, names[i].Trim()));
                ReadUntil(port, new[] { PromptEnd }, 5000);
                numFilesDeleted?.Invoke(i + 1);
            }
        }

        /// <summary>
        /// Sends a carriage return and reads the reply for a short while, or until a prompt
        /// arrives. A reply with a prompt and without a sleep message means the instrument is
        /// awake and listening.
        /// </summary>
        static bool Probe(SerialPort port, string[] prompt, string[] sleep)
        {
            port.DiscardInBuffer();
            port.Write(WakeCommand);
            string reply = ReadUntil(port, prompt, 1000);
            return prompt.Any(reply.Contains) && !sleep.Any(reply.Contains);
        }

        /// <summary>
        /// Collects what the port receives until the text holds one of the endings or the time
        /// is up, and returns all of it.
        /// </summary>
        internal static string ReadUntil(SerialPort port, string[] endings, int milliseconds)
        {
            string text = "";
            Stopwatch clock = Stopwatch.StartNew();
            while (!endings.Any(text.Contains) && clock.ElapsedMilliseconds < milliseconds)
            {
                Thread.Sleep(20);
                text += port.ReadExisting();
            }
            return text;
        }
    }
}
