using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using Xunit;

using Agilent.BasebandStudio.N5103.BER;
using Agilent.BasebandStudio.N5103.CommonUtilities;
using Agilent.BasebandStudio.N5103.Hardware;
using Agilent.BasebandStudio.N5103.Uplink;
using Agilent.BasebandStudio.N5120.Internal.VSA;

namespace UplinkCapture.Tests
{
    public class UplinkControllerTests
    {
        /// <summary>
        /// Shared through NewUplink(Rate); the import test uses its own card, so the loaded
        /// settings are seen on a card nothing else has programmed.
        /// </summary>
        private readonly HgController _card = new HgController();
        private readonly MessageMonitorModel _messages = new MessageMonitorModel();
        /// <summary>
        /// A semaphore counts every completion, so a test can check that the listeners were told
        /// exactly once.
        /// </summary>
        private readonly Semaphore _captureComplete = new Semaphore(0, int.MaxValue);

        private UplinkController NewUplink(HgController card)
        {
            UplinkController uplink = new UplinkController();
            uplink.MessageMonitorModel = _messages;
            uplink.StatusMonitorModel = new StatusMonitorModel();
            uplink.SetHardwareSystem(card);
            uplink.OnULCaptureCompleteEvent += delegate { _captureComplete.Release(); };
            return uplink;
        }

        private UplinkController NewUplink(Rate rate)
        {
            _card.LinkRate = rate;
            return NewUplink(_card);
        }

        private static void CapturePages(UplinkController uplink, int pages)
        {
            for (int i = 0; i < pages; i++)
                uplink.EndCaptureData(uplink.BeginCaptureData());
        }

        [Fact]
        public void SettersStoreTheirValueAndProgramTheCard()
        {
            UplinkController uplink = NewUplink(Rate.HalfRate);
            uplink.SampleWidth = SampleWidth.Four;
            uplink.OverSamplingRatio = OverSamplingRatio.Two;
            uplink.AntennaCarrierID = 3;

            Assert.Equal(3, uplink.AntennaCarrierID);
            // 8 is the width times the ratio, 4 × 2, as the import test's 24 is 6 × 4.
            Assert.Equal(8, _card.LinkRxWidth);
            Assert.Equal(OverSamplingRatio.Two, _card.OverSamplingRatio);
            Assert.Equal(24, _card.RxStartPosition);

            // Flexible packing: ((W - 1) * 16 + B) / 2 at half rate.
            uplink.FramePacking = FramePackingOption.Flexible;
            uplink.WordAddress = 2;
            uplink.BitAddress = 4;
            // With W = 2 and B = 4: ((2 - 1) * 16 + 4) / 2 = 10.
            Assert.Equal(10, _card.RxStartPosition);
        }

        [Fact]
        public void SettersRefuseOutOfRangeValuesAndChangesWhileCapturingOrDuringCAndMReceive()
        {
            UplinkController uplink = NewUplink(Rate.QuarterRate);
            // 24, 16 and the odd 3 are refused here, while other tests accept carrier 5, word 15
            // and even bit addresses.
            Assert.Throws<ApplicationException>(() => uplink.AntennaCarrierID = 24);
            Assert.Throws<ApplicationException>(() => uplink.WordAddress = 16);
            Assert.Throws<ApplicationException>(() => uplink.BitAddress = 3);

            Action[] setters =
            {
                () => uplink.AntennaCarrierID = 1,
                () => uplink.SampleWidth = SampleWidth.Six,
                () => uplink.OverSamplingRatio = OverSamplingRatio.Four,
                () => uplink.FramePacking = FramePackingOption.Flexible,
                () => uplink.WordAddress = 2,
                () => uplink.BitAddress = 2,
                () => uplink.FileName = "other.bin",
                () => uplink.NumberOfSamples = 1000,
                () => uplink.DestinationType = DestinationTypeEnum.Vsa,
            };
            // With both flags on the controller is capturing, and every setter in the list is
            // refused.
            uplink.IsProcessing = true;
            uplink.OperatingState = true;
            foreach (Action set in setters)
                Assert.Throws<ApplicationException>(set);

            // Capture can still be switched off during C&M receive.
            uplink.OnCAndMReceiveActiveChanged(this, new CAndMReceiveActiveChangedEventArgs(true));
            uplink.OperatingState = false;
            Assert.False(uplink.OperatingState);
            foreach (Action set in setters)
                Assert.Throws<ApplicationException>(set);
            // During C&M receive only switching capture off gets through; switching it back on is
            // refused.
            Assert.Throws<ApplicationException>(() => uplink.OperatingState = true);
        }

        [Theory]
        [InlineData(Rate.FullRate, -1)]
        [InlineData(Rate.HalfRate, 0)]
        [InlineData(Rate.QuarterRate, 2)]
        public void PackedCaptureLimitsTheCarrierByTheLinkRate(Rate rate, int maxCarrier)
        {
            // Width 8 with OSR 8 takes 128 bits a carrier.
            UplinkController uplink = NewUplink(rate);
            uplink.IsProcessing = true;
            uplink.AntennaCarrierID = maxCarrier + 1;
            // The carrier was accepted when set; the limit is checked only when capture is
            // switched on.
            Assert.Throws<ApplicationException>(() => uplink.OperatingState = true);
            // At full rate maxCarrier is -1, so even carrier 0 is refused and only the refusal is
            // checked.
            if (maxCarrier >= 0)
            {
                uplink.AntennaCarrierID = maxCarrier;
                uplink.OperatingState = true;
                Assert.True(uplink.OperatingState);
            }
        }

        [Theory]
        [InlineData(Rate.FullRate, 6)]
        [InlineData(Rate.HalfRate, 14)]
        [InlineData(Rate.QuarterRate, 30)]
        public void FlexibleCaptureLimitsTheBitAddressByTheLinkRateAndKeepsTheSampleInTheFrame(Rate rate, int maxBit)
        {
            UplinkController uplink = NewUplink(rate);
            uplink.SampleWidth = SampleWidth.Four;
            uplink.OverSamplingRatio = OverSamplingRatio.Two;
            uplink.FramePacking = FramePackingOption.Flexible;
            uplink.IsProcessing = true;

            // maxBit + 2 is the next even bit address, 8, 16 or 32 depending on the rate, and is
            // refused when capture is switched on.
            uplink.BitAddress = maxBit + 2;
            Assert.Throws<ApplicationException>(() => uplink.OperatingState = true);

            // 16 bits from the last bit pair of word 15 pass the frame's end.
            uplink.BitAddress = maxBit;
            uplink.WordAddress = 15;
            Assert.Throws<ApplicationException>(() => uplink.OperatingState = true);

            // Word 13 with the same bit address keeps the sample inside the frame, so the capture
            // starts.
            uplink.WordAddress = 13;
            uplink.OperatingState = true;
            Assert.True(uplink.OperatingState);
        }

        [Fact]
        public void SelectingADestinationSetsItUpAndBerNeedsItsLicence()
        {
            UplinkController uplink = NewUplink(Rate.QuarterRate);
            uplink.DestinationType = DestinationTypeEnum.Vsa;
            Assert.Same(VsaController.Instance, uplink.GetCurrentDestination());
            uplink.DestinationType = DestinationTypeEnum.Ber;
            Assert.Same(uplink.GetBerController(), uplink.GetCurrentDestination());
            // Streaming output is switched on for BER and off again for disk.
            Assert.Equal(PVD_Mask.StreamingOn, _card.StreamOutput);
            uplink.DestinationType = DestinationTypeEnum.Hdd;
            Assert.IsType<Hdd>(uplink.GetCurrentDestination());
            Assert.Equal(PVD_Mask.StreamingOff, _card.StreamOutput);

            uplink.DestinationType = DestinationTypeEnum.Ber;
            // Withdrawing the licence while BER is selected falls back to disk and posts exactly
            // one warning.
            uplink.AllowBer(false);
            Assert.IsType<Hdd>(uplink.GetCurrentDestination());
            Assert.Equal(MessageType.Warning, _messages.Messages.Single().Type);

            uplink.DestinationType = DestinationTypeEnum.Vsa;
            // With the licence off, choosing BER is refused outright instead of falling back.
            Assert.Throws<ApplicationException>(() => uplink.DestinationType = DestinationTypeEnum.Ber);
        }

        [Fact]
        public void CaptureToDiskWritesTheCapturedBytesToTheFile()
        {
            string file = Path.GetTempFileName();
            UplinkController uplink = NewUplink(Rate.QuarterRate);
            uplink.FileName = file;
            // 600000 × 4 = 2,400,000 bytes, which fits in two 2 MiB pages (4,194,304 bytes) but
            // not in one (2,097,152), so the loop must stop after exactly two.
            uplink.NumberOfSamples = 600000; // 2,400,000 bytes: two 2 MiB pages
            uplink.IsProcessing = true;
            uplink.OperatingState = true;
            uplink.Start();
            int pages = 0;
            while (uplink.DataAvailable && !uplink.IsBufferFull)
            {
                CapturePages(uplink, 1);
                pages++;
            }
            Assert.Equal(2, pages);

            uplink.SaveDataToFile();
            Assert.True(_captureComplete.WaitOne(10000));
            // Waiting on the semaphore alone could read the messages before the second one is
            // posted.
            while (uplink.SavingFileFlag)
                Thread.Sleep(10);

            byte[] bytes = File.ReadAllBytes(file);
            File.Delete(file);
            Assert.Equal(2400000, bytes.Length);
            for (int i = 0; i < bytes.Length; i++)
                Assert.Equal((byte) i, bytes[i]);
            Assert.Equal(new[] { "Uplink data captured, saving data to " + file, "Uplink data saved to " + file },
                         _messages.Messages.Select(m => m.Text));
            // A finished save leaves capture switched off.
            Assert.False(uplink.OperatingState);

            uplink.DestinationType = DestinationTypeEnum.Vsa;
            // Assert.Throws wants the exact type, so this checks for a plain Exception when the
            // destination isn't disk.
            Assert.Throws<Exception>(() => uplink.SaveDataToFile());
        }

        [Fact]
        public void ExportedSettingsImportIntoAnotherControllerWhole()
        {
            UplinkController source = NewUplink(Rate.HalfRate);
            source.SampleWidth = SampleWidth.Six;
            source.OverSamplingRatio = OverSamplingRatio.Four;
            source.AntennaCarrierID = 5;
            source.FramePacking = FramePackingOption.Flexible;
            source.WordAddress = 3;
            source.BitAddress = 2;
            source.FileName = "capture.bin";
            source.NumberOfSamples = 1000;
            source.DestinationType = DestinationTypeEnum.Ber;
            // The setters have left the settings dirty; Export clears that.
            Assert.True(source.IsDirty());

            StringWriter text = new StringWriter();
            using (XmlWriter w = XmlWriter.Create(text))
            {
                // The wrapper keeps the output a single document even if Export writes more than
                // one element.
                w.WriteStartElement("Settings");
                source.Export(w);
                w.WriteEndElement();
            }
            Assert.False(source.IsDirty());

            HgController card = new HgController();
            card.LinkRate = Rate.HalfRate;
            UplinkController target = NewUplink(card);
            using (XmlReader r = XmlReader.Create(new StringReader(text.ToString())))
            {
                // Reading past the wrapper's start tag leaves the reader on the first model, where
                // Import reads from.
                r.ReadStartElement("Settings");
                target.Import(r);
            }
            // The card and the BER controller are checked only after PostLoad has run.
            target.PostLoad();

            Assert.Equal(SampleWidth.Six, target.SampleWidth);
            Assert.Equal(OverSamplingRatio.Four, target.OverSamplingRatio);
            Assert.Equal(5, target.AntennaCarrierID);
            Assert.Equal(FramePackingOption.Flexible, target.FramePacking);
            Assert.Equal(3, target.WordAddress);
            Assert.Equal(2, target.BitAddress);
            Assert.Equal("capture.bin", target.FileName);
            Assert.Equal(1000, target.NumberOfSamples);
            Assert.Same(target.GetBerController(), target.GetCurrentDestination());
            Assert.Equal(6, target.GetBerController().SampleWidth);
            Assert.Equal(4, target.GetBerController().OverSamplingRatio);
            Assert.Equal(24, card.LinkRxWidth);
            // At half rate with W = 3 and B = 2: ((3 - 1) * 16 + 2) / 2 = 17.
            Assert.Equal(17, card.RxStartPosition);
            // A load leaves the target clean, and a later setter makes it dirty again.
            Assert.False(target.IsDirty());

            target.WordAddress = 4;
            Assert.True(target.IsDirty());

            // Reset brings back the defaults: width Eight, BER width 8 and disk as the
            // destination.
            target.Reset();
            Assert.Equal(SampleWidth.Eight, target.SampleWidth);
            Assert.Equal(8, target.GetBerController().SampleWidth);
            Assert.IsType<Hdd>(target.GetCurrentDestination());
        }

        [Fact]
        public void BerMeasuresTheSamplesCapturedWhileCaptureIsOn()
        {
            UplinkController uplink = NewUplink(Rate.QuarterRate);
            uplink.DestinationType = DestinationTypeEnum.Ber;
            uplink.DestinationType = DestinationTypeEnum.Hdd;
            uplink.DestinationType = DestinationTypeEnum.Ber;
            uplink.IsProcessing = true;
            uplink.OperatingState = true;
            uplink.Start();
            CapturePages(uplink, 3);
            // Switching capture off stops the BER measurement, which posts the completion message
            // checked below.
            uplink.OperatingState = false;

            Message result = _messages.Messages.Single();
            Assert.Equal(MessageType.Completion, result.Type);
            // 393216 = 3 × 524288 / 4: at quarter rate these pages are 512 KiB, not the 2 MiB
            // pages of the disk test.
            Assert.Contains(" 393216 samples", result.Text); // three 512 KiB pages
            // The listeners are told once, however often BER was selected.
            Assert.True(_captureComplete.WaitOne(10000));
            // A second release within a second would mean a duplicate completion.
            Assert.False(_captureComplete.WaitOne(1000));
        }

        [Fact]
        public void AnalyzerLinkRunsWhileCaptureIsOnAndReceivesThePages()
        {
            UplinkController uplink = NewUplink(Rate.QuarterRate);
            uplink.DestinationType = DestinationTypeEnum.Vsa;
            uplink.IsProcessing = true;
            uplink.OperatingState = true;
            // Only Start sets IsRunning, and Start zeroes the singleton's count, so samples from
            // other tests don't add in.
            Assert.True(VsaController.Instance.IsRunning);
            Assert.True(uplink.DataAvailable);
            CapturePages(uplink, 2);
            // 262144 = 2 × 524288 / 4.
            Assert.Equal(262144, VsaController.Instance.SamplesReceived); // two 512 KiB pages
            uplink.OperatingState = false;
            Assert.False(VsaController.Instance.IsRunning);
        }

        [Fact]
        public void HddIsReadyForDataOnlyInIntermediateStateAndReportsAFileItCannotOpen()
        {
            Hdd hdd = new Hdd();
            // A new Hdd isn't ready; it is ready only between IntermediateStart and
            // IntermediateStop.
            Assert.False(hdd.ReadyForData);
            hdd.IntermediateStart();
            Assert.True(hdd.ReadyForData);
            hdd.IntermediateStop();
            Assert.False(hdd.ReadyForData);
            // A file in a directory that doesn't exist can't be created, so OpenFile returns
            // false.
            Assert.False(hdd.OpenFile(Path.Combine(Path.GetTempPath(), "no-such-dir", "x.bin"), 10));
        }
    }
}
