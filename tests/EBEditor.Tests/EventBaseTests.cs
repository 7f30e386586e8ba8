/*
 * Checks EventBase against RAW recordings built in memory, one format at a time. Encode turns (t,
 * x, y, p) tuples into format words and Bytes lays them out little-endian. Open builds the index
 * over those bytes, and View clears the image and decodes one time window into eventList and
 * image. Every test indexes before it views, since a view starts from the index Open built.
 * Counters such as numPosEvent are read after whichever of the two ran last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EBEditor;
using Xunit;

namespace EBEditor.Tests
{
    /// <summary>
    /// Drives EventBase the way MainWindow does: fsReadHeader picks the format, menu_open_Click
    /// clears the index, thread_index builds it in steps and updateView decodes a time window.
    /// The RAW bytes are written here from the format's own words, little-endian.
    /// </summary>
    public class EventBaseTests
    {
        /// <summary>
        /// Encode writes these attribute values unchanged into the polarity field of each event
        /// word, so the tests hold only if they are the codes the formats use.
        /// </summary>
        private const byte POS = EventBase.ATTR_POSITIVE;
        private const byte NEG = EventBase.ATTR_NEGATIVE;

        // (t, x, y, p) events of a short recording; the first time is a multiple of 64, so the
        // EVT 2.x time-high word that starts it carries the first event's time exactly.
        private static readonly (ulong t, int x, int y, byte p)[] Recording =
        {
            (1024, 10, 20, POS), (1030, 11, 20, NEG), (1500, 30, 40, POS),
            (2600, 50, 60, NEG), (2700, 51, 60, POS), (2800, 5, 5, POS),
        };

        /// <summary>
        /// Hands each of the three formats to a Theory as its single int argument.
        /// </summary>
        public static IEnumerable<object[]> Formats =>
            new[] { EventBase.FMT_EVT20, EventBase.FMT_EVT21, EventBase.FMT_EVT30 }.Select(f => new object[] { f });

        /// <summary>
        /// Keeps the low size bytes of each word, least significant first; higher bits are dropped,
        /// so callers mask each field to fit.
        /// </summary>
        private static byte[] Bytes(IEnumerable<ulong> words, int size)
        {
            var bytes = new List<byte>();
            foreach (ulong w in words)
            {
                for (int i = 0; i < size; i++)
                {
                    bytes.Add((byte)(w >> (8 * i)));
                }
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Writes the events in the given format, with a time word wherever the time moves on.
        /// </summary>
        private static byte[] Encode(int format, params (ulong t, int x, int y, byte p)[] events)
        {
            var words = new List<ulong>();
            // MaxValue never equals a shifted time here, so the first event always emits its time
            // words; y starts at -1 for the same reason.
            ulong high = ulong.MaxValue, low = ulong.MaxValue;
            int y = -1;
            foreach (var e in events)
            {
                if (format == EventBase.FMT_EVT30)
                {
                    // EVT 3.0 splits time into 12 high and 12 low bits: 2800 gives high 0 and low
                    // 2800, while 4096 + 5 gives high 1 and low 5.
                    if (e.t >> 12 != high)
                    {
                        words.Add(0x8000UL | ((e.t >> 12) & 0xFFF));
                        // A new high part forces a time-low word even when the low bits repeat, as
                        // with 5 followed by 4096 + 5.
                        low = ulong.MaxValue;
                    }
                    if (e.t != low) words.Add(0x6000UL | (e.t & 0xFFF));
                    // A y word is written only when the row changes, so 2700 relies on the decoder
                    // keeping row 60 from 2600.
                    if (e.y != y) words.Add((ulong)e.y);
                    // Event word: polarity at bit 11, x in the low 11 bits.
                    words.Add(0x2000UL | ((ulong)e.p << 11) | (uint)e.x);
                    high = e.t >> 12; low = e.t; y = e.y;
                    continue;
                }
                bool evt20 = format == EventBase.FMT_EVT20;
                // EVT 2.x keeps t >> 6 in the time-high word and t & 63 in each event: 1500 gives
                // high 23 (1472) and low 28.
                if (e.t >> 6 != high)
                {
                    high = e.t >> 6;
                    // Type 8 goes in the top four bits: bit 31 for 32-bit EVT 2.0, bit 63 for
                    // 64-bit EVT 2.1, where the 28 high bits sit at bit 32.
                    words.Add(evt20 ? 0x80000000UL | (high & 0x0FFFFFFF) : (8UL << 60) | ((high & 0x0FFFFFFF) << 32));
                }
                if (evt20)
                {
                    // EVT 2.0 event: type at bit 28, time low at bit 22, x at bit 11, y in the low
                    // 11 bits.
                    words.Add(((ulong)e.p << 28) | ((e.t & 63) << 22) | ((uint)e.x << 11) | (uint)e.y);
                }
                else
                {
                    // EVT 2.1 stores x rounded down to a multiple of 32 plus a 32-bit mask with
                    // one bit per pixel from there: x 51 gives base 32 and mask bit 19.
                    words.Add(((ulong)e.p << 60) | ((e.t & 63) << 54) | ((ulong)(e.x & ~31) << 43)
                        | ((ulong)e.y << 32) | (1UL << (e.x & 31)));
                }
            }
            return Bytes(words, WordSize(format));
        }

        private static int WordSize(int format)
        {
            // Bytes per word: 4 for EVT 2.0, 8 for EVT 2.1, and 2 otherwise, which covers EVT 3.0
            // and any other format number.
            return format == EventBase.FMT_EVT20 ? 4 : format == EventBase.FMT_EVT21 ? 8 : 2;
        }

        /// <summary>fsReadHeader, menu_open_Click and thread_index, in steps of step bytes.</summary>
        private static EventBase Open(int format, byte[] raw, int step = 1024 * 1024 * 8)
        {
            var ev = new EventBase(2);
            ev.resetDecoder(format);
            ev.clearIndex();
            // Feeds the file in chunks of at most step bytes with their offsets, the last chunk
            // cut to what remains; a step that is not a multiple of the word size splits words
            // between calls.
            for (int p = 0; p < raw.Length; p += step)
            {
                ev.generateIndex(raw, p, Math.Min(step, raw.Length - p));
            }
            return ev;
        }

        /// <summary>updateView.</summary>
        private static List<(ulong t, int x, int y, byte p)> View(EventBase ev, byte[] raw, ulong from, ulong to, int pol)
        {
            // Without this, pixels from an earlier view would remain; the polarity test would then
            // count 3 lit pixels on its second view instead of 2.
            ev.clearImage();
            ev.decodeUntilTime(raw, from, to, pol);
            // Copies the events into tuples so Assert.Equal compares them by value with the
            // Recording entries.
            return ev.eventList.Select(e => (e.t, (int)e.x, (int)e.y, e.p)).ToList();
        }

        private static int LitPixels(EventBase ev)
        {
            // Counts cells that any decoded event marked.
            return ev.image.Cast<byte>().Count(b => b != EventBase.ATTR_NONE);
        }

        [Theory]
        [MemberData(nameof(Formats))]
        public void OpeningAFileIndexesTheRecording(int format)
        {
            var ev = Open(format, Encode(format, Recording));

            // Over the whole file: first and last event times, and all four positive and two
            // negative events.
            Assert.Equal(1024UL, ev.beginTime);
            Assert.Equal(2800UL, ev.lastTime);
            Assert.Equal(4, ev.numPosEvent);
            Assert.Equal(2, ev.numNegEvent);
        }

        [Theory]
        [MemberData(nameof(Formats))]
        public void ViewingATimeWindowDecodesItsEventsOnly(int format)
        {
            byte[] raw = Encode(format, Recording);
            var ev = Open(format, raw);

            // The window 1026..2650 leaves out 1024, 2700 and 2800 and keeps 1030, 1500 and 2600.
            var events = View(ev, raw, 1026, 2650, EventBase.POL_BOTH);

            Assert.Equal(new[] { Recording[1], Recording[2], Recording[3] }, events);
            // image is indexed [y, x], so the event at x 11, y 20 lands at [20, 11].
            Assert.Equal(NEG, ev.image[20, 11]);
            Assert.Equal(POS, ev.image[40, 30]);
            Assert.Equal(NEG, ev.image[60, 50]);
            Assert.Equal(3, LitPixels(ev));
            // After a view the counters cover only the window: one positive and two negative,
            // against 4 and 2 for the file.
            Assert.Equal(1, ev.numPosEvent);
            Assert.Equal(2, ev.numNegEvent);
        }

        [Fact]
        public void ChoosingAPolarityDropsTheOtherFromListAndImage()
        {
            int format = EventBase.FMT_EVT30;
            byte[] raw = Encode(format, Recording);
            var ev = Open(format, raw);

            Assert.Equal(new[] { Recording[2] }, View(ev, raw, 1026, 2650, EventBase.POL_POS_ONLY));
            Assert.Equal(POS, ev.image[40, 30]);
            Assert.Equal(1, LitPixels(ev));
            // The counters still count both polarities; the polarity choice filters only the list
            // and the image.
            Assert.Equal((1, 2), (ev.numPosEvent, ev.numNegEvent));

            Assert.Equal(new[] { Recording[1], Recording[3] }, View(ev, raw, 1026, 2650, EventBase.POL_NEG_ONLY));
            Assert.Equal(2, LitPixels(ev));
            Assert.Equal((1, 2), (ev.numPosEvent, ev.numNegEvent));
        }

        [Theory]
        [MemberData(nameof(Formats))]
        public void ASelectedAreaIsCountedAndMarkedUntilCleared(int format)
        {
            byte[] raw = Encode(format, Recording);
            var ev = Open(format, raw);

            // Arguments are x0, y0, x1, y1: the area takes (30, 40) and (50, 60) but not (11, 20).
            ev.setSelectedArea(25, 35, 60, 70);
            View(ev, raw, 1026, 2650, EventBase.POL_BOTH);
            Assert.Equal((1, 1), (ev.numSelectedPosEvent, ev.numSelectedNegEvent));
            // A selected pixel carries ATTR_SELECTED ORed onto its polarity; a pixel outside the
            // area keeps the bare polarity.
            Assert.Equal(POS | EventBase.ATTR_SELECTED, ev.image[40, 30]);
            Assert.Equal(NEG | EventBase.ATTR_SELECTED, ev.image[60, 50]);
            Assert.Equal(NEG, ev.image[20, 11]);

            ev.clearSelectedArea();
            View(ev, raw, 1026, 2650, EventBase.POL_BOTH);
            Assert.Equal((0, 0), (ev.numSelectedPosEvent, ev.numSelectedNegEvent));
            Assert.Equal(POS, ev.image[40, 30]);
        }

        [Theory]
        [MemberData(nameof(Formats))]
        public void TimeIsExtendedAcrossTheWrapOfItsField(int format)
        {
            // 34 bits of time in EVT 2.x, 24 bits in EVT 3.0.
            ulong wrap = format == EventBase.FMT_EVT30 ? 1UL << 24 : 1UL << 34;
            // For EVT 2.x the time-high goes from 2^28 - 2 to 2^28, which Encode masks to 0; for
            // EVT 3.0 the high part goes from 4095 to 4096, also masked to 0. The reported times
            // must still carry the lost bit.
            var events = new[] { (wrap - 128, 1, 2, POS), (wrap + 10, 3, 4, NEG), (wrap + 300, 5, 6, POS) };
            byte[] raw = Encode(format, events);
            var ev = Open(format, raw);

            Assert.Equal(wrap - 128, ev.beginTime);
            Assert.Equal(wrap + 300, ev.lastTime);
            Assert.Equal(events, View(ev, raw, wrap - 128, wrap + 400, EventBase.POL_BOTH));
            // A window starting at wrap itself must find the two events after the rollover and not
            // the one before it.
            Assert.Equal(events.Skip(1), View(ev, raw, wrap, wrap + 400, EventBase.POL_BOTH));
        }

        [Theory]
        [MemberData(nameof(Formats))]
        public void AWordSplitAcrossIndexStepsGivesTheSameIndex(int format)
        {
            byte[] raw = Encode(format, Recording);
            var whole = Open(format, raw);
            // A 3-byte step splits 2-, 4- and 8-byte words across generateIndex calls, and the
            // index must still come out the same.
            var split = Open(format, raw, 3);

            Assert.Equal(whole.numIndex, split.numIndex);
            // Only the first numIndex entries are compared.
            Assert.Equal(whole.indexArray.Take(whole.numIndex), split.indexArray.Take(split.numIndex));
            Assert.Equal((whole.beginTime, whole.lastTime), (split.beginTime, split.lastTime));
            Assert.Equal((whole.numPosEvent, whole.numNegEvent), (split.numPosEvent, split.numNegEvent));
        }

        [Theory]
        [MemberData(nameof(Formats))]
        public void AWindowMidRecordingResumesFromItsIndexBucket(int format)
        {
            byte[] raw = Encode(format, Recording);
            var ev = Open(format, raw);
            // A time-high word of all ones at the start: a decode from offset 0 would stop at once.
            int size = WordSize(format);
            // The first word is overwritten after indexing, so the index still describes the
            // original bytes; the last byte 0x8F is the top byte, giving type 8 with every other
            // bit set.
            Array.Fill(raw, (byte)0xFF, 0, size - 1);
            raw[size - 1] = 0x8F;

            // The bucket of 2700 starts after the y word of 2600, which its saved state carries.
            Assert.Equal(new[] { Recording[4] }, View(ev, raw, 2700, 2750, EventBase.POL_BOTH));
        }

        [Fact]
        public void MaskVectorAndContinuedWordsPlaceEventsOnTheirX()
        {
            // EVT 2.1: one positive word at base x 64, row 5, with mask bits 0, 2 and 31.
            byte[] raw21 = Bytes(new[] {
                (8UL << 60) | (16UL << 32),
                (1UL << 60) | (64UL << 43) | (5UL << 32) | 0x80000005UL,
                (8UL << 60) | (20UL << 32),
            }, 8);
            // Time-high 16 places the event at 16 * 64 = 1024; the closing time-high 20 marks
            // 1280, the end of the window viewed below.
            var ev = Open(EventBase.FMT_EVT21, raw21);
            Assert.Equal(3, ev.numPosEvent);
            // Mask bits 0, 2 and 31 added to base 64 give x 64, 66 and 95.
            Assert.Equal(new[] { 64, 66, 95 }, View(ev, raw21, 1024, 1280, EventBase.POL_BOTH).Select(e => e.x));

            // EVT 3.0: base x 100 on row 7, VECT_12 bits 0 and 11, CONTINUED_12 bits 0 and 11 (as
            // VECT_12), VECT_8 bit 1, CONTINUED_4 bit 2 (as VECT_8).
            byte[] raw30 = Bytes(new ulong[] {
                0x8000, 0x6000 | 1024, 0x0000 | 7, 0x3000 | 0x800 | 100,
                0x4000 | 0x801, 0xF000 | 0x801, 0x5000 | 0x02, 0x7000 | 0x4, 0x6000 | 1300,
            }, 2);
            // From base 100, VECT_12 0x801 gives 100 and 111 and moves the base to 112.
            // CONTINUED_12 gives 112 and 123 (base 124), VECT_8 bit 1 gives 125 (base 132), and
            // CONTINUED_4 bit 2 gives 134. The last time-low, 1300, ends the window.
            ev = Open(EventBase.FMT_EVT30, raw30);
            Assert.Equal(6, ev.numPosEvent);
            // The area x 112..130 holds 112, 123 and 125; 100, 111 and 134 fall outside it.
            ev.setSelectedArea(112, 0, 130, 20);
            var events = View(ev, raw30, 1024, 1300, EventBase.POL_BOTH);
            Assert.Equal(new[] { 100, 111, 112, 123, 125, 134 }, events.Select(e => e.x));
            Assert.All(events, e => Assert.Equal((1024UL, 7, POS), (e.t, e.y, e.p)));
            // Each vector word is counted in the selected area from the x its own bits start at,
            // by the decoder and by the index.
            Assert.Equal(3, ev.numSelectedPosEvent);
            // Rebuilding the index with the area still set shows that generateIndex counts
            // selected events too.
            ev.clearIndex();
            ev.generateIndex(raw30, 0, raw30.Length);
            Assert.Equal(3, ev.numSelectedPosEvent);
        }

        [Theory]
        [MemberData(nameof(Formats))]
        public void ErrorPathsGiveNoEvents(int format)
        {
            byte[] raw = Encode(format, Recording);

            // A null buffer, a window whose start is after its end, and an index built from an
            // empty file must each give an empty list.
            Assert.Empty(View(Open(format, raw), null, 1024, 2800, EventBase.POL_BOTH));
            Assert.Empty(View(Open(format, raw), raw, 2800, 1024, EventBase.POL_BOTH));
            Assert.Empty(View(Open(format, new byte[0]), raw, 1024, 2800, EventBase.POL_BOTH));

            // Format 7 is none of the three formats, so indexing counts nothing and a view lists
            // nothing.
            var unknown = Open(7, raw);
            Assert.Equal((0, 0), (unknown.numPosEvent, unknown.numNegEvent));
            Assert.Empty(View(unknown, raw, 1024, 2800, EventBase.POL_BOTH));
        }
    }
}
