using System;
using System.Threading;
using System.Xml;

using Agilent.BasebandStudio.N5103.Hardware;
using Agilent.BasebandStudio.N5103.Uplink;
using Agilent.BasebandStudio.N5103.CommonUtilities;

namespace Example
{
    /// <summary>
    /// Plays the application's part: captures a number of samples to a file through the card
    /// stand-in, then prints the posted messages and the settings.
    /// Usage: Example &lt;file&gt; [samples]
    /// </summary>
    internal class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: Example <file> [samples]");
                return 2;
            }

            // The link of the card stand-in runs at quarter rate.
            HgController card = new HgController();
            card.LinkRate = Rate.QuarterRate;

            UplinkController uplink = new UplinkController();
            MessageMonitorModel messages = new MessageMonitorModel();
            uplink.MessageMonitorModel = messages;
            uplink.StatusMonitorModel = new StatusMonitorModel();
            uplink.SetHardwareSystem(card);

            uplink.FileName = args[0];
            if (args.Length > 1)
                uplink.NumberOfSamples = long.Parse(args[1]);

            ManualResetEvent captured = new ManualResetEvent(false);
            uplink.OnULCaptureCompleteEvent += delegate { captured.Set(); };

            uplink.IsProcessing = true;
            uplink.OperatingState = true;
            uplink.Start();
            while (uplink.DataAvailable && !uplink.IsBufferFull)
            {
                uplink.EndCaptureData(uplink.BeginCaptureData());
            }
            uplink.SaveDataToFile();
            captured.WaitOne();
            // The last message is posted after the listeners are told.
            while (uplink.SavingFileFlag)
                Thread.Sleep(10);

            foreach (Message m in messages.Messages)
                Console.WriteLine(m.Type + ": " + m.Text);

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            using (XmlWriter w = XmlWriter.Create(Console.Out, settings))
            {
                // The uplink's and the BER settings follow one another in one element.
                w.WriteStartElement("Settings");
                uplink.Export(w);
                w.WriteEndElement();
            }
            Console.WriteLine();
            return 0;
        }
    }
}
