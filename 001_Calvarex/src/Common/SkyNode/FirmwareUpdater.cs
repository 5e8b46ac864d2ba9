using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Calvarex.Common.Utilities;
using Calvarex.Common.ViewModels;

namespace Calvarex.Common.SkyNode
{
    /// <summary>
    /// Loads an Intel-HEX file through the SkyNode bootloader on a stream opened at bootloader
    /// speed. The bootloader answers '=' with "Wait" and, after half a second without input, with
    /// "Load". Each record is then sent with one line ending; the bootloader echoes it between XOFF
    /// and XON, reports "ChksmErr", "No:" or "Overlap" on an error, and "Ok" after the end record.
    /// </summary>
    public class FirmwareUpdater : ViewModelBase
    {
        public enum State
        {
            Idle,
            WaitingForBootloader,
            Loading,
            Complete,
            Failed
        }

        private const byte XON = 0x11;
        private const string TRIGGER = "=";
        private const int REPLY_TIMEOUT_MS = 10000;
        private static readonly string[] errorReplies = { "ChksmErr", "No:", "Overlap" };

        private readonly Stream stream;
        private readonly StringBuilder received = new StringBuilder();
        private string userFeedback;
        private State deviceState;
        private int writeProgress;

        public FirmwareUpdater(Stream stream)
        {
            this.stream = stream;
        }

        public string UserFeedback
        {
            get { return userFeedback; }
            private set { SetField(ref userFeedback, value, "UserFeedback"); }
        }

        public State DeviceState
        {
            get { return deviceState; }
            private set { SetField(ref deviceState, value, "DeviceState"); }
        }

        public int WriteProgress
        {
            get { return writeProgress; }
            private set { SetField(ref writeProgress, value, "WriteProgress"); }
        }

        /// <summary>
        /// Returns true once the bootloader has taken every record and reported "Ok".
        /// </summary>
        public bool UpdateFirmware(FirmwareFileHandler file, CancellationToken token)
        {
            DeviceState = State.WaitingForBootloader;
            UserFeedback = "Waiting for the bootloader...";
            Send(TRIGGER);
            if (!WaitFor("Wait", token) || !WaitFor("Load", token))
            {
                return Fail("The bootloader did not answer.");
            }

            DeviceState = State.Loading;
            UserFeedback = "Writing firmware...";
            for (int i = 0; i < file.Records.Count; i++)
            {
                string record = file.Records[i] + "\r";
                received.Clear();
                Send(record);
                if (!WaitFor(record + (char)XON, token))
                {
                    return Fail("The bootloader refused record " + (i + 1) + ": " + received.ToString().Trim());
                }
                WriteProgress = (i + 1) * 100 / file.Records.Count;
            }
            if (!received.ToString().Contains("Ok"))
            {
                return Fail("The bootloader did not confirm the update.");
            }

            DeviceState = State.Complete;
            UserFeedback = "Firmware written.";
            return true;
        }

        private void Send(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads until the text has arrived; false on an error reply, a timeout or a cancel.
        /// </summary>
        private bool WaitFor(string text, CancellationToken token)
        {
            byte[] buffer = new byte[256];
            Stopwatch watch = Stopwatch.StartNew();
            while (!received.ToString().Contains(text))
            {
                foreach (string error in errorReplies)
                {
                    if (received.ToString().Contains(error))
                        return false;
                }
                if (token.IsCancellationRequested || watch.ElapsedMilliseconds > REPLY_TIMEOUT_MS)
                    return false;

                int count = 0;
                try
                {
                    count = stream.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                }
                if (count > 0)
                    received.Append(Encoding.ASCII.GetString(buffer, 0, count));
                else
                    Thread.Sleep(10);
            }
            return true;
        }

        private bool Fail(string feedback)
        {
            Logger.Error("Firmware update failed: {0}", feedback);
            DeviceState = State.Failed;
            UserFeedback = feedback;
            return false;
        }
    }
}
