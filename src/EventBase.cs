/*
 * Decodes raw event-camera byte streams in three word formats (32-bit, 64-bit and 16-bit words)
 * into per-pixel images, event lists and polarity counts. A caller first feeds the stream through
 * generateIndex, which decodes every word once to find the time range and records a resumable
 * decoder snapshot for each 100-unit time slot. decodeUntilTime then looks up the slot for
 * timeFrom, restores that snapshot and decodes forward from its byte position until the running
 * time reaches timeTo. The index pass and the decode pass keep separate state (the i- and
 * d-prefixed fields), so a decode does not disturb an index build in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EBEditor
{
    public class EventBase
    {
        /// <summary>
        /// Values for format; they pick the decoder and indexer in decodeUntilTime and
        /// generateIndex, and any other value makes both do nothing.
        /// </summary>
        public const int FMT_EVT20 = 0;
        public const int FMT_EVT21 = 1;
        public const int FMT_EVT30 = 2;

        /// <summary>
        /// Fixed sensor size; image is allocated at this size, and updateImage drops events whose
        /// coordinates fall outside it.
        /// </summary>
        public const int IMG_WIDTH = 640;
        public const int IMG_HEIGHT = 480;

        /// <summary>
        /// Pixel values written into image: p is 0 or 1, ATTR_SELECTED is ORed in for pixels inside
        /// the selected area (so 3 is positive-selected and 2 negative-selected), and ATTR_NONE
        /// marks a pixel with no event.
        /// </summary>
        public const byte ATTR_POSITIVE = 1;
        public const byte ATTR_NEGATIVE = 0;
        public const byte ATTR_SELECTED = 2;
        public const byte ATTR_OBJECT = 4;
        public const byte ATTR_NONE = 255;

        /// <summary>
        /// Polarity filters passed to the decode methods; addEvent and updateImage skip events of
        /// the excluded polarity, but addNumEvent still counts them.
        /// </summary>
        public const int POL_BOTH = 0;
        public const int POL_POS_ONLY = 1;
        public const int POL_NEG_ONLY = 2;

        /// <summary>
        /// In a 32-bit word the bits kept by EVT20_MASK give the word type; in an event word the
        /// time, x and y masks and shifts cut out the fields, and a time-high word carries bits 6
        /// to 33 of the time.
        /// </summary>
        private const uint EVT20_MASK = 4026531840u;
        private const uint EVT20_OFF = 0u;
        private const uint EVT20_ON = 268435456u;
        private const uint EVT20_TIME_HIGH = 2147483648u;
        private const uint EXT20_TRIGGER = 2684354560u;
        private const uint EXT20_OTHERS = 3758096384u;
        private const uint EXT20_CONTINUED = 4026531840u;
        private const uint EVT20_TIME_MASK = 264241152u;
        private const int EVT20_TIME_SFT = 22;
        private const uint EVT20_X_MASK = 4192256u;
        private const int EVT20_X_SFT = 11;
        private const uint EVT20_Y_MASK = 2047u;
        private const int EVT20_Y_SFT = 0;
        private const uint EVT20_HTIM_MASK = 268435455u;
        private const int EVT20_HTIM_SFT = 0;

        /// <summary>
        /// Same layout idea for 64-bit words; in an event word the low 32 bits, unshifted, are a
        /// bit mask of 32 horizontally adjacent pixels starting at the decoded x.
        /// </summary>
        private const ulong EVT21_MASK = 17293822569102704640UL;
        private const ulong EVT21_NEG = 0UL;
        private const ulong EVT21_POS = 1152921504606846976UL;
        private const ulong EVT21_TIME_HIGH = 9223372036854775808UL;
        private const ulong EXT21_TRIGGER = 11529215046068469760UL;
        private const ulong EVT21_TIME_MASK = 1134907106097364992UL;
        private const int EVT21_TIME_SFT = 54;
        private const ulong EVT21_X_MASK = 18005602416459776UL;
        private const int EVT21_X_SFT = 43;
        private const ulong EVT21_Y_MASK = 8791798054912UL;
        private const int EVT21_Y_SFT = 32;
        private const ulong EVT21_V_MASK = 4294967295UL;
        private const int EVT21_V_SFT = 0;
        private const ulong EVT21_HTIM_MASK = 1152921500311879680UL;
        private const int EVT21_HTIM_SFT = 32;

        /// <summary>
        /// In a 16-bit word the bits kept by EVT30_MASK give the command; the payload below them
        /// holds a coordinate, a pixel bit mask or 12 bits of time.
        /// </summary>
        private const ushort EVT30_MASK = 61440;
        private const ushort EVT_ADDR_Y = 0;
        private const ushort EVT_ADDR_X = 8192;
        private const ushort VECT_BASE_X = 12288;
        private const ushort VECT_12 = 16384;
        private const ushort VECT_8 = 20480;
        private const ushort EVT_TIME_LOW = 24576;
        private const ushort CONTINUED_4 = 28672;
        private const ushort EVT_TIME_HIGH = 32768;
        private const ushort EXT_TRIGGER = 40960;
        private const ushort OTHERS = 57344;
        private const ushort CONTINUED_12 = 61440;

        /// <summary>
        /// Time of the first and last indexed data, set by updateIndexTimeRange; beginTime is also
        /// the zero point that maps a time to an index slot.
        /// </summary>
        public ulong beginTime;
        public ulong lastTime;
        public byte[,] image;
        public List<Event> eventList;

        /// <summary>
        /// Decoder state: dCurrTime is the running, wrap-extended time, dPrevData and dByteCnt
        /// gather bytes into a word, the cmd fields remember the last command for continuation
        /// words, and de is the event being built while de_based is the cursor that walks along a
        /// pixel bit mask.
        /// </summary>
        public ulong dCurrTime;
        private ulong dPrevData;
        private int dByteCnt;
        private ushort dCurr_cmd;
        private ushort dPrev_cmd;
        private Event de;
        private Event de_based;

        /// <summary>
        /// Rectangle set by setSelectedArea, inclusive on all four edges; while bSelected holds,
        /// events inside it are marked in image and counted in the numSelected fields.
        /// </summary>
        public bool bSelected;
        public ushort min_x;
        public ushort min_y;
        public ushort max_x;
        public ushort max_y;
        public int numSelectedPosEvent;
        public int numSelectedNegEvent;

        /// <summary>
        /// indexArray has one entry per 100 time units after beginTime and grows in steps of
        /// INDEX_SIZE_UNIT; numIndex is one past the highest slot filled, and maxIndex is the
        /// allocated length.
        /// </summary>
        private const int INDEX_SIZE_UNIT = 1000000;
        public Index[] indexArray;
        public int numIndex;
        public int maxIndex;
        public int numPosEvent;
        public int numNegEvent;

        /// <summary>
        /// Index-pass copies of the decoder state, plus prev_hus, the last slot storeIndex filled.
        /// </summary>
        private ulong iCurrTime;
        private ulong iPrevData;
        private int iByteCnt;
        private ushort iCurr_cmd;
        private ushort iPrev_cmd;
        private Event ie;
        private int prev_hus;

        /// <summary>
        /// The constructor overwrites this initial value through resetDecoder.
        /// </summary>
        public int format = FMT_EVT30;

        /// <summary>
        /// The order matters: image and indexArray must exist before clearImage and clearIndex fill
        /// them, and maxIndex must be set before clearIndex loops up to it.
        /// </summary>
        public EventBase(int format)
        {
            image = new byte[IMG_HEIGHT, IMG_WIDTH];
            clearImage();
            eventList = new List<Event>();
            purgeEvent();
            resetDecoder(format);
            indexArray = new Index[INDEX_SIZE_UNIT];
            maxIndex = INDEX_SIZE_UNIT;
            clearIndex();
            clearSelectedArea();
        }

        /// <summary>
        /// Marks every pixel empty; decoded events are drawn over the result without clearing, so
        /// the image builds up across decode calls.
        /// </summary>
        public void clearImage()
        {
            for (int y = 0; y < IMG_HEIGHT; y++)
            {
                for (int x = 0; x < IMG_WIDTH; x++)
                {
                    image[y, x] = ATTR_NONE;
                }
            }
        }

        /// <summary>
        /// dest must be at least IMG_HEIGHT by IMG_WIDTH or the copy throws.
        /// </summary>
        public void copyImage(byte[,] dest)
        {
            for (int y = 0; y < IMG_HEIGHT; y++)
            {
                for (int x = 0; x < IMG_WIDTH; x++)
                {
                    dest[y, x] = image[y, x];
                }
            }
        }

        /// <summary>
        /// Copies like copyImage and also resets each source pixel to ATTR_NONE, so the next decode
        /// starts from a blank image.
        /// </summary>
        public void moveImage(byte[,] dest)
        {
            for (int y = 0; y < IMG_HEIGHT; y++)
            {
                for (int x = 0; x < IMG_WIDTH; x++)
                {
                    dest[y, x] = image[y, x];
                    image[y, x] = ATTR_NONE;
                }
            }
        }

        public int purgeEvent()
        {
            int count = eventList.Count;
            eventList.Clear();
            return count;
        }

        /// <summary>
        /// A new Event is stored because the decoder reuses de and de_based for every word; storing
        /// e itself would make every list entry change with them.
        /// </summary>
        public void addEvent(Event e, int polarity)
        {
            if (polarity == POL_POS_ONLY && e.p == 0)
            {
                return;
            }
            if (polarity == POL_NEG_ONLY && e.p == 1)
            {
                return;
            }
            Event item = new Event();
            item.p = e.p;
            item.x = e.x;
            item.y = e.y;
            item.t = e.t;
            eventList.Add(item);
        }

        /// <summary>
        /// Only the decoder state is reset; the index and its counts stay, so a new format needs
        /// clearIndex and a fresh generateIndex before decoding.
        /// </summary>
        public void resetDecoder(int format)
        {
            this.format = format;
            dPrevData = 0ul;
            dByteCnt = 0;
            dCurrTime = 0ul;
            de = new Event();
            de_based = new Event();
        }

        public void setSelectedArea(ushort minX, ushort minY, ushort maxX, ushort maxY)
        {
            min_x = minX;
            min_y = minY;
            max_x = maxX;
            max_y = maxY;
            bSelected = true;
        }

        public void clearSelectedArea()
        {
            bSelected = false;
        }

        /// <summary>
        /// Coordinates at or beyond the image size are ignored, and within the selected rectangle
        /// the pixel gets p | ATTR_SELECTED, e.g. 3 for a positive event.
        /// </summary>
        private void updateImage(Event e, int polarity)
        {
            if (polarity == POL_POS_ONLY && e.p == 0)
            {
                return;
            }
            if (polarity == POL_NEG_ONLY && e.p == 1)
            {
                return;
            }
            if (e.x < IMG_WIDTH && e.y < IMG_HEIGHT)
            {
                if (bSelected && e.x >= min_x && e.x <= max_x && e.y >= min_y && e.y <= max_y)
                {
                    image[e.y, e.x] = (byte)(e.p | ATTR_SELECTED);
                    return;
                }
                image[e.y, e.x] = e.p;
            }
        }

        /// <summary>
        /// Extends a 34-bit time t into the 64-bit dCurrTime. If t is not below the current low 34
        /// bits, only the low part is replaced. If t is more than 32768 below them, the counter is
        /// taken to have wrapped and the high part is incremented. A smaller backward step changes
        /// nothing, so the time never goes back.
        /// </summary>
        private void dUpdateTime_34(ulong t)
        {
            long low = (long)(dCurrTime & 17179869183UL);
            long high = (long)(dCurrTime >> 34);
            if ((long)t >= low)
            {
                dCurrTime = (ulong)(high << 34) | t;
                return;
            }
            if ((long)t < low - 32768L)
            {
                dCurrTime = (ulong)((high + 1L) << 34) | t;
            }
        }

        /// <summary>
        /// Same as dUpdateTime_34 with a 24-bit time. Example: dCurrTime = 1&lt;&lt;24 | 16776960,
        /// t = 16. 16 &lt; 16776960 - 32768, so dCurrTime becomes 2&lt;&lt;24 | 16. If t were
        /// 16776900 instead, neither branch applies and dCurrTime stays unchanged.
        /// </summary>
        private void dUpdateTime_24(uint t)
        {
            int low = (int)(dCurrTime & 16777215ul);
            int high = (int)(dCurrTime >> 24);
            if (t >= low)
            {
                dCurrTime = ((ulong)high << 24) | t;
                return;
            }
            if ((int)t < low - 32768)
            {
                dCurrTime = ((ulong)(high + 1) << 24) | t;
            }
        }

        /// <summary>
        /// Slot number for a time: whole hundreds of curr minus whole hundreds of beginTime, e.g.
        /// beginTime 1234 and curr 5678 give 56 - 12 = 44. When curr is earlier, the unchecked
        /// wraparound casts back to a negative int, which the callers clamp to 0.
        /// </summary>
        private int get_dhus(ulong curr)
        {
            return (int)(curr / 100ul - beginTime / 100ul);
        }

        /// <summary>
        /// Decodes one 32-bit word and returns true once the running time has reached timeLimit.
        /// The check comes after the word is handled, so the event that reaches the limit is still
        /// added.
        /// </summary>
        public bool decodeSub_20(uint data, ulong timeFrom, ulong timeLimit, int polarity)
        {
            uint type = data & EVT20_MASK;
            switch (type)
            {
                case EVT20_OFF:
                case EVT20_ON:
                    // The time field of the word replaces the low 6 bits of the last time, whose
                    // bits 6 to 33 come from the preceding time-high word.
                    de.t = (de.t & 17179869120ul) | ((data & EVT20_TIME_MASK) >> EVT20_TIME_SFT);
                    dUpdateTime_34(de.t);
                    de.t = dCurrTime;
                    de.x = (ushort)((data & EVT20_X_MASK) >> EVT20_X_SFT);
                    de.y = (ushort)(data & EVT20_Y_MASK);
                    de.p = type == EVT20_ON ? ATTR_POSITIVE : ATTR_NEGATIVE;
                    // Events before timeFrom still move the clock but are neither counted nor
                    // drawn; they are decoded only because decoding starts at the slot's snapshot,
                    // which can lie before timeFrom.
                    if (de.t >= timeFrom)
                    {
                        addNumEvent(1u, 1, de);
                        addEvent(de, polarity);
                        updateImage(de, polarity);
                    }
                    break;
                case EVT20_TIME_HIGH:
                    // A time-high word sets bits 6 to 33 and leaves the low 6 bits zero until the
                    // next event word fills them.
                    de.t = (ulong)(data & EVT20_HTIM_MASK) << 6;
                    dUpdateTime_34(de.t);
                    de.t = dCurrTime;
                    break;
            }
            return dCurrTime >= timeLimit;
        }

        /// <summary>
        /// Resets the counts and the list, restores the decoder from the index slot for timeFrom,
        /// then feeds 4-byte little-endian words to decodeSub_20 until it reports timeTo reached or
        /// the data ends. An empty index returns with nothing decoded.
        /// </summary>
        public void decodeUntilTime_20(byte[] rawData, ulong timeFrom, ulong timeTo, int polarity)
        {
            if (rawData == null || timeFrom > timeTo)
            {
                return;
            }
            numPosEvent = 0;
            numNegEvent = 0;
            numSelectedPosEvent = 0;
            numSelectedNegEvent = 0;
            purgeEvent();

            int hus = get_dhus(timeFrom);
            if (numIndex == 0)
            {
                return;
            }
            // Clamping to the last filled slot lets a timeFrom past the indexed range resume from
            // the latest snapshot instead of reading past numIndex.
            if (hus >= numIndex - 1)
            {
                hus = numIndex - 1;
            }
            if (hus < 0)
            {
                hus = 0;
            }
            // Slot positions are byte offsets into the buffer that was indexed, so rawData must
            // have the same layout; -1 marks a slot that was never filled.
            int start = indexArray[hus].idx;
            if (start < 0)
            {
                return;
            }
            de.x = indexArray[hus].x;
            de.y = indexArray[hus].y;
            de.p = indexArray[hus].p;
            de.t = indexArray[hus].t;
            dCurrTime = indexArray[hus].t;
            // Resetting the byte gatherer keeps the words aligned with the slot's start offset;
            // bytes left from an earlier call would shift every word.
            dPrevData = 0ul;
            dByteCnt = 0;

            for (int i = start; i < rawData.Length; i++)
            {
                dPrevData |= (ulong)rawData[i] << (dByteCnt * 8);
                dByteCnt++;
                if (dByteCnt == 4)
                {
                    if (decodeSub_20((uint)dPrevData, timeFrom, timeTo, polarity))
                    {
                        return;
                    }
                    dPrevData = 0ul;
                    dByteCnt = 0;
                }
            }
        }

        /// <summary>
        /// Decodes one 64-bit word and returns true once the running time has reached timeLimit. An
        /// event word stands for up to 32 pixels in one row, one for each set bit of the low 32
        /// bits, starting at the decoded x.
        /// </summary>
        public bool decodeSub_21(ulong data, ulong timeFrom, ulong timeLimit, int polarity)
        {
            ulong type = data & EVT21_MASK;
            switch (type)
            {
                case EVT21_NEG:
                case EVT21_POS:
                    de.t = (de.t & 17179869120ul) | ((data & EVT21_TIME_MASK) >> EVT21_TIME_SFT);
                    dUpdateTime_34(de.t);
                    de.t = dCurrTime;
                    de.x = (ushort)((data & EVT21_X_MASK) >> EVT21_X_SFT);
                    de.y = (ushort)((data & EVT21_Y_MASK) >> EVT21_Y_SFT);
                    de.p = type == EVT21_POS ? ATTR_POSITIVE : ATTR_NEGATIVE;
                    // de_based walks right one pixel per bit, so de keeps the base x and the
                    // decoded time for the next word.
                    de_based.copy(de);
                    if (de.t >= timeFrom)
                    {
                        // Example: x = 100 and mask bits 0 and 5 set give events at x = 100 and x
                        // = 105; the cursor still advances on clear bits.
                        addNumEvent((uint)data, 32, de);
                        for (int bit = 0; bit < 32; bit++)
                        {
                            if ((data & (1UL << bit)) != 0UL)
                            {
                                addEvent(de_based, polarity);
                                updateImage(de_based, polarity);
                            }
                            de_based.x = (ushort)(de_based.x + 1);
                        }
                    }
                    break;
                case EVT21_TIME_HIGH:
                    // The time-high field is shifted down to bit 0 and back up by 6, giving bits 6
                    // to 33 of the time as in the 32-bit format.
                    de.t = ((data & EVT21_HTIM_MASK) >> EVT21_HTIM_SFT) << 6;
                    dUpdateTime_34(de.t);
                    de.t = dCurrTime;
                    break;
            }
            return dCurrTime >= timeLimit;
        }

        /// <summary>
        /// Same flow as decodeUntilTime_20, but 8 bytes are gathered little-endian into each word.
        /// </summary>
        public void decodeUntilTime_21(byte[] rawData, ulong timeFrom, ulong timeTo, int polarity)
        {
            if (rawData == null || timeFrom > timeTo)
            {
                return;
            }
            numPosEvent = 0;
            numNegEvent = 0;
            numSelectedPosEvent = 0;
            numSelectedNegEvent = 0;
            purgeEvent();

            int hus = get_dhus(timeFrom);
            if (numIndex == 0)
            {
                return;
            }
            if (hus >= numIndex - 1)
            {
                hus = numIndex - 1;
            }
            if (hus < 0)
            {
                hus = 0;
            }
            int start = indexArray[hus].idx;
            if (start < 0)
            {
                return;
            }
            de.x = indexArray[hus].x;
            de.y = indexArray[hus].y;
            de.p = indexArray[hus].p;
            de.t = indexArray[hus].t;
            dCurrTime = indexArray[hus].t;
            dPrevData = 0ul;
            dByteCnt = 0;

            for (int i = start; i < rawData.Length; i++)
            {
                dPrevData |= (ulong)rawData[i] << (dByteCnt * 8);
                dByteCnt++;
                if (dByteCnt == 8)
                {
                    if (decodeSub_21(dPrevData, timeFrom, timeTo, polarity))
                    {
                        return;
                    }
                    dPrevData = 0ul;
                    dByteCnt = 0;
                }
            }
        }

        /// <summary>
        /// Decodes one 16-bit word. Y, x-base and time commands update de; an x word emits one
        /// event, and vector words emit events along a mask from de_based. Time words return true
        /// as soon as the time reaches timeLimit, so no event at or after the limit is emitted.
        /// Events take their time from the last time words seen.
        /// </summary>
        public bool decodeSub_30(ushort data, ulong timeFrom, ulong timeLimit, int polarity)
        {
            dCurr_cmd = (ushort)(data & EVT30_MASK);
            switch (dCurr_cmd)
            {
                case EVT_ADDR_Y:
                    // Bits 0 to 10 hold the coordinate and bit 11 the polarity in both x word
                    // types.
                    de.y = (ushort)(data & 2047);
                    dPrev_cmd = dCurr_cmd;
                    break;
                case EVT_ADDR_X:
                    de.p = (data & 2048) != 0 ? ATTR_POSITIVE : ATTR_NEGATIVE;
                    de.x = (ushort)(data & 2047);
                    if (de.t >= timeFrom)
                    {
                        addEvent(de, polarity);
                        updateImage(de, polarity);
                        addNumEvent(1u, 1, de);
                    }
                    dPrev_cmd = dCurr_cmd;
                    break;
                case VECT_BASE_X:
                    de.p = (data & 2048) != 0 ? ATTR_POSITIVE : ATTR_NEGATIVE;
                    de.x = (ushort)(data & 2047);
                    // Sets the start of a pixel run; later VECT words continue from where the
                    // previous mask left de_based.x.
                    de_based.copy(de);
                    dPrev_cmd = dCurr_cmd;
                    break;
                case VECT_12:
                    // Only the low 12 (or 8) bits are read as the mask; the command bits above
                    // them are ignored by the loop and by addNumEvent.
                    if (de_based.t >= timeFrom)
                    {
                        addNumEvent(data, 12, de_based);
                        for (int bit = 0; bit < 12; bit++)
                        {
                            if ((data & (1 << bit)) != 0)
                            {
                                addEvent(de_based, polarity);
                                updateImage(de_based, polarity);
                            }
                            de_based.x = (ushort)(de_based.x + 1);
                        }
                    }
                    dPrev_cmd = dCurr_cmd;
                    break;
                case VECT_8:
                    if (de_based.t >= timeFrom)
                    {
                        addNumEvent(data, 8, de_based);
                        for (int bit = 0; bit < 8; bit++)
                        {
                            if ((data & (1 << bit)) != 0)
                            {
                                addEvent(de_based, polarity);
                                updateImage(de_based, polarity);
                            }
                            de_based.x = (ushort)(de_based.x + 1);
                        }
                    }
                    dPrev_cmd = dCurr_cmd;
                    break;
                case EVT_TIME_LOW:
                    // A time-low word replaces bits 0 to 11 and keeps bits 12 to 23 from the last
                    // time-high word, giving the 24-bit value passed to dUpdateTime_24.
                    de.t = (de.t & 16773120ul) | (ulong)(data & 4095);
                    dUpdateTime_24((uint)de.t);
                    de.t = dCurrTime;
                    if (dCurrTime >= timeLimit)
                    {
                        return true;
                    }
                    dPrev_cmd = dCurr_cmd;
                    break;
                case EVT_TIME_HIGH:
                    de.t = (ulong)(data & 4095u) << 12;
                    dUpdateTime_24((uint)de.t);
                    de.t = dCurrTime;
                    if (dCurrTime >= timeLimit)
                    {
                        return true;
                    }
                    dPrev_cmd = dCurr_cmd;
                    break;
                // A continuation word re-runs the previous command with its own payload, e.g.
                // dPrev_cmd VECT_12 plus payload bits 0 to 3 decode as a VECT_12 word. It does not
                // record itself as the previous command, so several continuations in a row all
                // repeat the same one.
                case CONTINUED_4:
                    if (decodeSub_30((ushort)(dPrev_cmd | (data & 15)), timeFrom, timeLimit, polarity))
                    {
                        return true;
                    }
                    break;
                case CONTINUED_12:
                    if (decodeSub_30((ushort)(dPrev_cmd | (data & 4095)), timeFrom, timeLimit, polarity))
                    {
                        return true;
                    }
                    break;
                // Trigger and other words carry nothing decoded here, but they still become the
                // command that a continuation word repeats.
                case EXT_TRIGGER:
                    dPrev_cmd = dCurr_cmd;
                    break;
                case OTHERS:
                    dPrev_cmd = dCurr_cmd;
                    break;
            }
            return false;
        }

        /// <summary>
        /// Same flow as decodeUntilTime_20, but 2 bytes are gathered little-endian into each word.
        /// </summary>
        public void decodeUntilTime_30(byte[] rawData, ulong timeFrom, ulong timeTo, int polarity)
        {
            if (rawData == null || timeFrom > timeTo)
            {
                return;
            }
            numPosEvent = 0;
            numNegEvent = 0;
            numSelectedPosEvent = 0;
            numSelectedNegEvent = 0;
            purgeEvent();

            int hus = get_dhus(timeFrom);
            if (numIndex == 0)
            {
                return;
            }
            if (hus >= numIndex - 1)
            {
                hus = numIndex - 1;
            }
            if (hus < 0)
            {
                hus = 0;
            }
            int start = indexArray[hus].idx;
            if (start < 0)
            {
                return;
            }
            de.x = indexArray[hus].x;
            de.y = indexArray[hus].y;
            de.p = indexArray[hus].p;
            de.t = indexArray[hus].t;
            dCurrTime = indexArray[hus].t;
            dPrevData = 0ul;
            dByteCnt = 0;

            for (int i = start; i < rawData.Length; i++)
            {
                dPrevData |= (ulong)rawData[i] << (dByteCnt * 8);
                dByteCnt++;
                if (dByteCnt == 2)
                {
                    if (decodeSub_30((ushort)dPrevData, timeFrom, timeTo, polarity))
                    {
                        return;
                    }
                    dPrevData = 0ul;
                    dByteCnt = 0;
                }
            }
        }

        /// <summary>
        /// Dispatches on format; an unknown format does nothing and leaves the counts and list
        /// untouched.
        /// </summary>
        public void decodeUntilTime(byte[] rawData, ulong timeFrom, ulong timeTo, int polarity)
        {
            switch (format)
            {
                case FMT_EVT20:
                    decodeUntilTime_20(rawData, timeFrom, timeTo, polarity);
                    break;
                case FMT_EVT21:
                    decodeUntilTime_21(rawData, timeFrom, timeTo, polarity);
                    break;
                case FMT_EVT30:
                    decodeUntilTime_30(rawData, timeFrom, timeTo, polarity);
                    break;
            }
        }

        /// <summary>
        /// Index-pass copy of dUpdateTime_34 working on iCurrTime, so building the index does not
        /// move the decode clock.
        /// </summary>
        private void iUpdateTime_34(ulong t)
        {
            long low = (long)(iCurrTime & 17179869183UL);
            long high = (long)(iCurrTime >> 34);
            if ((long)t >= low)
            {
                iCurrTime = (ulong)(high << 34) | t;
                return;
            }
            if ((long)t < low - 32768L)
            {
                iCurrTime = (ulong)((high + 1L) << 34) | t;
            }
        }

        /// <summary>
        /// Index-pass copy of dUpdateTime_24 working on iCurrTime.
        /// </summary>
        private void iUpdateTime_24(uint t)
        {
            int low = (int)(iCurrTime & 16777215ul);
            int high = (int)(iCurrTime >> 24);
            if (t >= low)
            {
                iCurrTime = ((ulong)high << 24) | t;
                return;
            }
            if ((int)t < low - 32768)
            {
                iCurrTime = ((ulong)(high + 1) << 24) | t;
            }
        }

        /// <summary>
        /// Counts the set bits of the low bits of data as events of e's polarity, and those inside
        /// the selected rectangle at x + i, where i is the bit number. Single events pass data 1
        /// and bits 1. Polarities other than 0 and 1 are not counted.
        /// </summary>
        private void addNumEvent(uint data, int bits, Event e)
        {
            if (e.p == 1)
            {
                for (int i = 0; i < bits; i++)
                {
                    if ((data & (1u << i)) != 0u)
                    {
                        numPosEvent++;
                        if (bSelected && e.x + i >= min_x && e.x + i <= max_x && e.y >= min_y && e.y <= max_y)
                        {
                            numSelectedPosEvent++;
                        }
                    }
                }
                return;
            }
            if (e.p == 0)
            {
                for (int i = 0; i < bits; i++)
                {
                    if ((data & (1u << i)) != 0u)
                    {
                        numNegEvent++;
                        if (bSelected && e.x + i >= min_x && e.x + i <= max_x && e.y >= min_y && e.y <= max_y)
                        {
                            numSelectedNegEvent++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every slot gets idx -1 so storeIndex can tell empty slots. Slot 0 then gets offset 0 and
        /// an empty snapshot, so gaps before the first stored slot resume from the start of the
        /// data. numIndex stays 0, so decoding does nothing until a word is indexed.
        /// </summary>
        public void clearIndex()
        {
            for (int i = 0; i < maxIndex; i++)
            {
                indexArray[i].idx = -1;
            }
            prev_hus = 0;
            indexArray[0].idx = 0;
            indexArray[0].x = 0;
            indexArray[0].y = 0;
            indexArray[0].p = ATTR_NONE;
            indexArray[0].t = 0ul;
            numIndex = 0;
            beginTime = 0ul;
            lastTime = 0ul;
            numPosEvent = 0;
            numNegEvent = 0;
            numSelectedPosEvent = 0;
            numSelectedNegEvent = 0;
            iPrevData = 0ul;
            iByteCnt = 0;
            iCurrTime = 0ul;
            ie = new Event();
        }

        /// <summary>
        /// Same slot arithmetic as get_dhus, on the index clock, but a current time at or before
        /// beginTime gives 0 directly.
        /// </summary>
        private int get_ihus()
        {
            ulong curr = iCurrTime / 100ul;
            ulong begin = beginTime / 100ul;
            int hus = 0;
            if (curr <= begin)
            {
                hus = 0;
            }
            else
            {
                hus = (int)(curr - begin);
            }
            return hus;
        }

        /// <summary>
        /// The first call that finds no events counted and beginTime still 0 sets beginTime; every
        /// later call moves lastTime to the current time.
        /// </summary>
        private void updateIndexTimeRange()
        {
            if (numPosEvent == 0 && numNegEvent == 0 && beginTime == 0ul)
            {
                beginTime = iCurrTime;
                return;
            }
            lastTime = iCurrTime;
        }

        /// <summary>
        /// Updates the index clock and the counts for one 32-bit word, without building events or
        /// drawing. The time range is updated after the event is counted, so beginTime is taken
        /// only from words handled while the counts are still zero.
        /// </summary>
        private void indexSub_20(uint data)
        {
            uint type = data & EVT20_MASK;
            switch (type)
            {
                case EVT20_OFF:
                case EVT20_ON:
                    ie.t = (ie.t & 17179869120ul) | ((data & EVT20_TIME_MASK) >> EVT20_TIME_SFT);
                    iUpdateTime_34(ie.t);
                    ie.x = (ushort)((data & EVT20_X_MASK) >> EVT20_X_SFT);
                    ie.y = (ushort)(data & EVT20_Y_MASK);
                    ie.p = type == EVT20_ON ? ATTR_POSITIVE : ATTR_NEGATIVE;
                    addNumEvent(1u, 1, ie);
                    break;
                case EVT20_TIME_HIGH:
                    ie.t = (ulong)(data & EVT20_HTIM_MASK) << 6;
                    iUpdateTime_34(ie.t);
                    break;
            }
            updateIndexTimeRange();
        }

        /// <summary>
        /// Array.Resize fills new entries with idx 0, so they must be set to -1 or storeIndex would
        /// treat them as filled. The loop grows by one unit per pass until hus fits.
        /// </summary>
        private void growIndex(int hus)
        {
            while (hus >= maxIndex)
            {
                Array.Resize(ref indexArray, maxIndex + INDEX_SIZE_UNIT);
                for (int i = maxIndex; i < maxIndex + INDEX_SIZE_UNIT; i++)
                {
                    indexArray[i].idx = -1;
                }
                maxIndex += INDEX_SIZE_UNIT;
            }
        }

        /// <summary>
        /// Only the first word that lands in a slot is stored. Skipped slots take the previous
        /// filled slot's entry, so a lookup in a gap resumes earlier. Example: prev_hus 3 and hus 6
        /// copy slot 3 into slots 4 and 5 before slot 6 is written.
        /// </summary>
        private void storeIndex(int hus, int position)
        {
            if (indexArray[hus].idx < 0)
            {
                for (int i = prev_hus; i < hus; i++)
                {
                    indexArray[i] = indexArray[prev_hus];
                }
                indexArray[hus].idx = position;
                indexArray[hus].x = ie.x;
                indexArray[hus].y = ie.y;
                indexArray[hus].p = ie.p;
                indexArray[hus].t = iCurrTime;
                prev_hus = hus;
                numIndex = hus + 1;
            }
        }

        /// <summary>
        /// Gathers 4-byte words across calls, because iPrevData and iByteCnt persist, so the stream
        /// can arrive in chunks. The stored position is the word's first byte, i - 3, as an index
        /// into rawData, so chunks must be offsets into the same buffer later given to
        /// decodeUntilTime.
        /// </summary>
        public void generateIndex_20(byte[] rawData, int from, int length)
        {
            for (int i = from; i < from + length; i++)
            {
                iPrevData |= (ulong)rawData[i] << (iByteCnt * 8);
                iByteCnt++;
                if (iByteCnt == 4)
                {
                    indexSub_20((uint)iPrevData);
                    int hus = get_ihus();
                    growIndex(hus);
                    storeIndex(hus, i - 3);
                    iPrevData = 0ul;
                    iByteCnt = 0;
                }
            }
        }

        /// <summary>
        /// Same as indexSub_20 for a 64-bit word, counting up to 32 pixels from the mask in its low
        /// 32 bits.
        /// </summary>
        private void indexSub_21(ulong data)
        {
            ulong type = data & EVT21_MASK;
            switch (type)
            {
                case EVT21_NEG:
                case EVT21_POS:
                    ie.t = (ie.t & 17179869120ul) | ((data & EVT21_TIME_MASK) >> EVT21_TIME_SFT);
                    iUpdateTime_34(ie.t);
                    ie.x = (ushort)((data & EVT21_X_MASK) >> EVT21_X_SFT);
                    ie.y = (ushort)((data & EVT21_Y_MASK) >> EVT21_Y_SFT);
                    ie.p = type == EVT21_POS ? ATTR_POSITIVE : ATTR_NEGATIVE;
                    addNumEvent((uint)data, 32, ie);
                    break;
                case EVT21_TIME_HIGH:
                    ie.t = ((data & EVT21_HTIM_MASK) >> EVT21_HTIM_SFT) << 6;
                    iUpdateTime_34(ie.t);
                    break;
            }
            updateIndexTimeRange();
        }

        /// <summary>
        /// Same as generateIndex_20 with 8-byte words, so the word starts at i - 7.
        /// </summary>
        public void generateIndex_21(byte[] rawData, int from, int length)
        {
            for (int i = from; i < from + length; i++)
            {
                iPrevData |= (ulong)rawData[i] << (iByteCnt * 8);
                iByteCnt++;
                if (iByteCnt == 8)
                {
                    indexSub_21(iPrevData);
                    int hus = get_ihus();
                    growIndex(hus);
                    storeIndex(hus, i - 7);
                    iPrevData = 0ul;
                    iByteCnt = 0;
                }
            }
        }

        /// <summary>
        /// Index-pass version of decodeSub_30. It tracks time, coordinates and counts but emits
        /// nothing. Each vector word moves ie.x by its full width, as the decode cursor does.
        /// </summary>
        private void indexSub_30(ushort data)
        {
            iCurr_cmd = (ushort)(data & EVT30_MASK);
            switch (iCurr_cmd)
            {
                case EVT_ADDR_Y:
                    ie.y = (ushort)(data & 2047);
                    iPrev_cmd = iCurr_cmd;
                    break;
                case EVT_ADDR_X:
                    // Here the time range is updated before the event is counted, unlike the 32-
                    // and 64-bit indexers, so the first event can set beginTime.
                    updateIndexTimeRange();
                    ie.p = (data & 2048) != 0 ? ATTR_POSITIVE : ATTR_NEGATIVE;
                    ie.x = (ushort)(data & 2047);
                    addNumEvent(1u, 1, ie);
                    iPrev_cmd = iCurr_cmd;
                    break;
                case VECT_BASE_X:
                    ie.p = (data & 2048) != 0 ? ATTR_POSITIVE : ATTR_NEGATIVE;
                    ie.x = (ushort)(data & 2047);
                    iPrev_cmd = iCurr_cmd;
                    break;
                case VECT_12:
                    updateIndexTimeRange();
                    addNumEvent(data, 12, ie);
                    ie.x = (ushort)(ie.x + 12);
                    iPrev_cmd = iCurr_cmd;
                    break;
                case VECT_8:
                    updateIndexTimeRange();
                    addNumEvent(data, 8, ie);
                    ie.x = (ushort)(ie.x + 8);
                    iPrev_cmd = iCurr_cmd;
                    break;
                case EVT_TIME_LOW:
                    ie.t = (ie.t & 16773120ul) | (ulong)(data & 4095);
                    iUpdateTime_24((uint)ie.t);
                    iPrev_cmd = iCurr_cmd;
                    break;
                case EVT_TIME_HIGH:
                    ie.t = (ulong)(data & 4095u) << 12;
                    iUpdateTime_24((uint)ie.t);
                    iPrev_cmd = iCurr_cmd;
                    break;
                case CONTINUED_4:
                    indexSub_30((ushort)(iPrev_cmd | (data & 15)));
                    break;
                case CONTINUED_12:
                    indexSub_30((ushort)(iPrev_cmd | (data & 4095)));
                    break;
                case EXT_TRIGGER:
                    iPrev_cmd = iCurr_cmd;
                    break;
                case OTHERS:
                    iPrev_cmd = iCurr_cmd;
                    break;
            }
        }

        /// <summary>
        /// Same as generateIndex_20 with 2-byte words, so the word starts at i - 1.
        /// </summary>
        public void generateIndex_30(byte[] rawData, int from, int length)
        {
            for (int i = from; i < from + length; i++)
            {
                iPrevData |= (ulong)rawData[i] << (iByteCnt * 8);
                iByteCnt++;
                if (iByteCnt == 2)
                {
                    indexSub_30((ushort)iPrevData);
                    int hus = get_ihus();
                    growIndex(hus);
                    storeIndex(hus, i - 1);
                    iPrevData = 0ul;
                    iByteCnt = 0;
                }
            }
        }

        /// <summary>
        /// Dispatches on format like decodeUntilTime; an unknown format indexes nothing.
        /// </summary>
        public void generateIndex(byte[] rawData, int from, int length)
        {
            switch (format)
            {
                case FMT_EVT20:
                    generateIndex_20(rawData, from, length);
                    break;
                case FMT_EVT21:
                    generateIndex_21(rawData, from, length);
                    break;
                case FMT_EVT30:
                    generateIndex_30(rawData, from, length);
                    break;
            }
        }

        /// <summary>
        /// One decoded event: pixel coordinates, polarity p (0 or 1), and time t on the extended
        /// clock.
        /// </summary>
        public class Event
        {
            public ushort x;
            public ushort y;
            public byte p;
            public ulong t;

            public Event()
            {
                x = 0;
                y = 0;
                p = 0;
                t = 0ul;
            }

            /// <summary>
            /// Copies the fields so the decoder can keep changing its own instance afterwards.
            /// </summary>
            public void copy(Event e)
            {
                x = e.x;
                y = e.y;
                p = e.p;
                t = e.t;
            }
        }

        /// <summary>
        /// Resume point for one time slot: idx is the byte offset of a word or -1 for empty, and x,
        /// y, p and t restore the decoder's event and clock.
        /// </summary>
        public struct Index
        {
            public int idx;
            public ushort x;
            public ushort y;
            public byte p;
            public ulong t;
        }
    }
}
