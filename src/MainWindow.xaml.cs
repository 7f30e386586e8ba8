/*
 * Shows recorded pixel events (position, polarity, microsecond time) and tracks moving objects in
 * them. Opening a raw file reads its header and payload into memory. A background thread then
 * builds a time index in the shared EventBase, and the UI decodes the window picked on two time
 * bars into an image. A second thread walks the recording in timeout-sized windows, groups
 * touching active pixels into numbered objects, merges groups that meet and records each object's
 * centre per window. The flags bRequestIndex, bRequestAnalize and bClosing order the threads:
 * analysis waits for indexing, display code stands down during analysis, and both loops end on
 * close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Drawing;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Media;
using System.Threading;
using Color = System.Drawing.Color;
using Rectangle = System.Drawing.Rectangle;

namespace EBEditor
{
	public partial class MainWindow : Window
	{
		// 解析スレッド
		private Thread th_analize;			// 解析スレッド
		/// <summary>
		/// Set by the start button and cleared by the analysis thread when its pass ends. While it
		/// is true, updateView and updateRtbCursor return at once, because that thread is using ev,
		/// pixelTable and objectList.
		/// </summary>
		private bool bRequestAnalize;		// 解析リクエスト
		/// <summary>
		/// Index taken from cb_polarity and copied into every pixel's pol; 0, 1 and 2 match
		/// EbPixel.POL_BOTH, POL_POS_ONLY and POL_NEG_ONLY.
		/// </summary>
		private int analizePolarity;		// 解析極性
		/// <summary>
		/// In microseconds, this is both the length of each analysis window and how long a pixel
		/// stays active after its last event. The start button accepts only values above zero.
		/// </summary>
		private UInt64 analizeTimeout;		// 解析物体滞在時間
		/// <summary>
		/// Last object number handed out. clearAll resets it to 0, so the first object gets 1 and 0
		/// stays free for EbPixel.NOT_OBJECT.
		/// </summary>
		private int numberOfObjects;		// 検出物体数
		/// <summary>
		/// Indexed [y, x] with one entry per image pixel; it is built once and reset in place by
		/// clearAll.
		/// </summary>
		private EbPixel[,] pixelTable;		// 対象画素テーブル
		/// <summary>
		/// Objects still tracked, finished ones included; line i of rtb_oList shows entry i.
		/// </summary>
		private List<EbObject> objectList;	// 検出物体リスト

		// 表示コントロール
		private EventBase ev = new EventBase(EventBase.FMT_EVT30);
		/// <summary>
		/// Labels for cb_viewRange. Entry i belongs to viewRangeTime[i], so both arrays must keep
		/// the same length and order.
		/// </summary>
		private string[] viewRangeStr = new string[] { "100us", "200us", "500us", "1ms", "2ms", "5ms", "10ms", "20ms", "50ms", "100ms", "200ms", "500ms", "1s" };
		/// <summary>
		/// The same ranges in microseconds, indexed by cb_viewRange.SelectedIndex.
		/// </summary>
		private UInt64[] viewRangeTime = { 100, 200, 500, 1000, 2000, 5000, 10000, 20000, 50000, 100000, 200000, 500000, 1000000 };
		private string[] polarityStr = new string[] { "pos/neg", "posのみ", "negのみ" };
		private Bitmap bmp_mainTimeBar = new Bitmap(TIMEBAR_WIDTH, TIMEBAR_HEIGHT);			// 時間バー画像
		private Bitmap bmp_subTimeBar = new Bitmap(TIMEBAR_WIDTH, TIMEBAR_HEIGHT);			// 時間バー画像
		/// <summary>
		/// Drawn by updateImage from ev.image and shown in img_view.
		/// </summary>
		private Bitmap bmp_view = new Bitmap(EventBase.IMG_WIDTH, EventBase.IMG_HEIGHT);					// 表示画像

		// イベントデータ
		byte [] rawData = null;
		/// <summary>
		/// Number of bytes actually read into rawData; thread_index indexes only this many.
		/// </summary>
		int rawDataLength = 0;
		private Thread th_index;		// インデックス生成
		private bool bClosing = false;
		/// <summary>
		/// Set after a file is opened and cleared by thread_index when indexing ends. Analysis does
		/// not start while it is set.
		/// </summary>
		private bool bRequestIndex = false;
		private string rawFilename = null;

		// タイムバー
		public const int TIMEBAR_WIDTH = 640;
		public const int TIMEBAR_HEIGHT = 20;
		/// <summary>
		/// Start and end, in microseconds, of the decoded window, taken from the zoom sliders.
		/// updateView decodes only while viewFrom is below viewTo.
		/// </summary>
		private UInt64	viewFrom = 0;			// 表示開始時刻
		private UInt64	viewTo = 0;				// 表示終了時刻
		public const int SUB_TIMEBAR_WIDTH = 640;
		/// <summary>
		/// 8 MiB per generateIndex call, so progress can be reported between chunks.
		/// </summary>
		private const int INDEX_STEP = 1024 * 1024 * 8;		// インデックス読込バイト数

		// 点構造
		public class shortPoint
		{
			/// <summary>
			/// Pixel coordinate. (-1, -1) marks a point not yet set; see IsValid.
			/// </summary>
			public short x;
			public short y;
			public shortPoint(short x, short y)
			{
				this.x = x;
				this.y = y;
			}
			/// <summary>
			/// True for a position inside the EventBase image, so the point can safely index
			/// pixelTable.
			/// </summary>
			public Boolean IsInImageArea()
			{
				if (x >= 0 && x < EventBase.IMG_WIDTH && y >= 0 && y < EventBase.IMG_HEIGHT) return true;
				return false;
			}
			public Boolean IsValid()
			{
				// Checks only for negative coordinates, which EbObject uses to mark a begin point
				// not yet recorded.
				if (x < 0 || y < 0) return false;
				return true;
			}
			public void Set(shortPoint p)
			{
				this.x = p.x;
				this.y = p.y;
			}
			public override string ToString()
			{
				return string.Format("({0},{1})", x, y);
			}
			public double Distance(shortPoint p)
			{
				// Euclidean distance in pixels, computed in int before Sqrt; for example, (0,0) to
				// (3,4) gives 5.
				return Math.Sqrt((p.x - x) * (p.x - x) + (p.y - y) * (p.y - y));
			}
			public double Angle(shortPoint p)
			{
				// Heading in degrees from this point to p, measured clockwise from straight up
				// (negative y) in image coordinates, in the range -180 to 180: right is 90, down
				// is 180 and left is -90. Example: (0,0) to (1,-1) gives acos(1/√2), which is 45.
				// Equal points make Acos receive 0/0, so the result is NaN.
				double rvalue = 0.0f;
				int vy = p.y - y;
				int vx = p.x - x;
				// Angle between the step and the vertical axis, from 0 to π; the sign tests below
				// pick the quadrant.
				double npi = Math.Acos(Math.Abs(vy) / Distance(p));
				if (vx >= 0)
				{
					if (vy >= 0) rvalue = 180 - npi * 180 / Math.PI;
					else rvalue = npi * 180 / Math.PI;
				}
				else
				{
					if (vy >= 0) rvalue = -180 + npi * 180 / Math.PI;
					else rvalue = -npi * 180 / Math.PI;
				}
				return rvalue;
			}
		}
		// 四角形構造
		public class shortRect
		{
			/// <summary>
			/// Inclusive pixel bounds from (sx, sy) to (ex, ey), so a single pixel has sx == ex and
			/// sy == ey.
			/// </summary>
			public short sx;
			public short sy;
			public short ex;
			public short ey;
			public shortRect(short sx, short sy, short ex, short ey)
			{
				this.sx = sx;
				this.sy = sy;
				this.ex = ex;
				this.ey = ey;
			}
		}
		// 画素構造
		public class EbPixel
		{
			/// <summary>
			/// Polarity filters for pol, in the same order as cb_polarity's entries.
			/// </summary>
			public const int POL_BOTH = 0;
			public const int POL_POS_ONLY = 1;
			public const int POL_NEG_ONLY = 2;
			public const int NOT_OBJECT = 0;
			public shortPoint p;            // 位置 
			/// <summary>
			/// Microseconds a pixel stays active after its last accepted event.
			/// </summary>
			public UInt64 timeout;          // イベント残留時間
			public int pol;                 // 対象極性
			public UInt64 tBegin;           // 位置開始時間
			public UInt64 tLast;            // 位置終了時間
			/// <summary>
			/// Set by Update and cleared by IsValid once the gap since tLast exceeds timeout.
			/// </summary>
			public Boolean bValid;          // 有効フラグ 
			/// <summary>
			/// Number of the object that owns this pixel; NOT_OBJECT means the pixel is free to
			/// seed a new object.
			/// </summary>
			public int objectNumber;        // 物体情報(0は物体以外)
			public EbPixel(shortPoint p, UInt64 timeout, int pol)
			{
				this.p = new shortPoint(p.x, p.y);
				this.timeout = timeout;
				this.pol = pol;
				clear(0);
			}
			public void clear(UInt64 t)
			{
				// Resets timing, activity and ownership. timeout and pol are left for the caller
				// to set, as clearAll does.
				tBegin = t;
				tLast = t;
				bValid = false;
				objectNumber = NOT_OBJECT;
			}
			public void Update(EventBase.Event e)
			{
				// Drops events of the excluded polarity: p 0 under POL_POS_ONLY and p 1 under
				// POL_NEG_ONLY.
				if ((pol == POL_POS_ONLY && e.p == 0) || (pol == POL_NEG_ONLY && e.p == 1)) return;
				if (bValid == false)		// イベント発生開始時刻を取得
				{
					// tBegin stays fixed for the rest of the active run. Only after IsValid clears
					// bValid does the next event start a new run.
					tBegin = e.t;
					bValid = true;
				}
				tLast = e.t;				// イベント発生最終時刻を取得
			}
			public Boolean IsValid(UInt64 tNow)
			{
				// Has a side effect: once tNow - tLast exceeds timeout, bValid stays false until
				// the next Update. Example with tLast 10,000 and timeout 5,000: tNow 15,000 is
				// still valid, but 15,001 is not. The subtraction is unsigned, so a tNow earlier
				// than tLast wraps to a huge gap and also reads as inactive.
				if ((tNow - tLast) > timeout) bValid = false;
				return bValid;
			}
		}
		// 物体構造
		public class EbObject
		{
			/// <summary>
			/// A group of touching active pixels tracked over time. objectNumber matches the label
			/// written into each EbPixel it owns.
			/// </summary>
			public int objectNumber;        // 物体情報(0は物体以外)
			public shortPoint beginPoint;   // 開始位置
			public shortPoint lastPoint;    // 終了位置
			public List<shortPoint> throughPoint; // 位置履歴
			public UInt64 tBegin;           // 位置開始時間
			public UInt64 tLast;            // 位置終了時間
			/// <summary>
			/// Pixels currently labelled with this object. addPixel raises it, and
			/// removeObjectVicinity lowers it as pixels expire.
			/// </summary>
			public int numPixels;           // 表示ピクセル数
			public int peakPixels;          // ピクセル数最大値
			/// <summary>
			/// Bounding box for the current window. processObjectDetect collapses it to the centre
			/// after each window, and addPixel grows it again.
			/// </summary>
			public shortRect rect;          // 物体占有領域最小値
			/// <summary>
			/// Bounding box over the object's whole life, never shrunk. The label scans in
			/// replaceObjectVicinity and removeObjectVicinity search only inside it.
			/// </summary>
			public shortRect peakRect;      // 物体占有領域最大値
			/// <summary>
			/// Other objects met during the flood fill; processObjectDetect merges them.
			/// </summary>
			public List<EbObject> mergeList;        // マージリスト
			/// <summary>
			/// Queue of pixels whose four neighbours still need checking.
			/// </summary>
			public List<EbPixel> vicinityList;      // 近接リスト
			public EbObject(int objectNumber, EbPixel pxl, EbPixel[,] pixelTable, List<EbObject> objectList)
			{
				// Starts as the single seed pixel. The begin and last points stay at (-1, -1)
				// until the first centre is recorded.
				this.objectNumber = objectNumber;
				tBegin = pxl.tBegin; tLast = pxl.tLast;
				numPixels = 1;
				peakPixels = 1;
				short sx = pxl.p.x;
				short sy = pxl.p.y;
				beginPoint = new shortPoint(-1, -1);
				lastPoint = new shortPoint(-1, -1);
				throughPoint = new List<shortPoint>();
				rect = new shortRect(sx, sy, sx, sy);
				peakRect = new shortRect(sx, sy, sx, sy);
				mergeList = new List<EbObject>();
				vicinityList = new List<EbPixel>();
			}
			public shortPoint getCenter()
			{
				// Integer midpoint of rect; for example, x from 10 to 15 gives 12.
				short cx = (short)((rect.sx + rect.ex) / 2);
				short cy = (short)((rect.sy + rect.ey) / 2);
				return new shortPoint(cx, cy);
			}
			public int getAreaSize()
			{
				// Width times height taken as edge differences, so a box one pixel wide gives 0.
				// Example: x 10..14 and y 20..24 give 16.
				return (rect.ex - rect.sx) * (rect.ey - rect.sy);
			}
			public void addPixel(EbPixel pxl)
			{
				// Adds one pixel: labels it, widens the time span and both boxes, and keeps
				// peakPixels as the largest count seen.
				short px = pxl.p.x;
				short py = pxl.p.y;
				pxl.objectNumber = this.objectNumber;
				if (tBegin > pxl.tBegin) tBegin = pxl.tBegin;
				if (tLast < pxl.tLast) tLast = pxl.tLast;

				numPixels++;
				if (peakPixels < numPixels) peakPixels = numPixels;

				if (rect.sx > px) rect.sx = px;
				if (rect.ex < px) rect.ex = px;
				if (rect.sy > py) rect.sy = py;
				if (rect.ey < py) rect.ey = py;
				if (peakRect.sx > px) peakRect.sx = px;
				if (peakRect.ex < px) peakRect.ex = px;
				if (peakRect.sy > py) peakRect.sy = py;
				if (peakRect.ey < py) peakRect.ey = py;
			}
			public void mergeObject(EbObject o)
			{
				// Absorbs another object's counts, times and boxes. Relabelling pixels and
				// removing the other object from the list are left to processObjectDetect.
				if (tBegin > o.tBegin) tBegin = o.tBegin;
				if (tLast < o.tLast) tLast = o.tLast;

				numPixels += o.numPixels;
				if (peakPixels < numPixels) peakPixels = numPixels;

				if (rect.sx > o.rect.sx) rect.sx = o.rect.sx;
				if (rect.ex < o.rect.ex) rect.ex = o.rect.ex;
				if (rect.sy > o.rect.sy) rect.sy = o.rect.sy;
				if (rect.ey < o.rect.ey) rect.ey = o.rect.ey;
				if (peakRect.sx > o.peakRect.sx) peakRect.sx = o.peakRect.sx;
				if (peakRect.ex < o.peakRect.ex) peakRect.ex = o.peakRect.ex;
				if (peakRect.sy > o.peakRect.sy) peakRect.sy = o.peakRect.sy;
				if (peakRect.ey < o.peakRect.ey) peakRect.ey = o.peakRect.ey;
			}

		}
		#region 物体解析
		// 物体解析の初期化
		private void InitalizeTrajectoryTab()
		{
			// Every pixel starts with timeout 0 and polarity 0; clearAll sets the real values
			// before each analysis.
			pixelTable = new EbPixel[EventBase.IMG_HEIGHT, EventBase.IMG_WIDTH];
			for (short y = 0; y < EventBase.IMG_HEIGHT; y++)		// 物体情報テーブルの初期化
			{
				for (short x = 0; x < EventBase.IMG_WIDTH; x++)
				{
					pixelTable[y, x] = new EbPixel(new shortPoint(x, y), 0, 0);
				}
			}
			objectList = new List<EbObject>();	// 物体リストの作成

			// The thread polls bRequestAnalize and stays idle until the start button sets it.
			th_analize = new Thread(thread_analize);
			th_analize.Priority = ThreadPriority.BelowNormal;
			th_analize.Start();
			do { } while (!th_analize.IsAlive);
		}

		// ライフタイム解析ボタンクリック
		private void btn_startAnalize_Click(object sender, RoutedEventArgs e)
		{
			this.analizePolarity = cb_polarity.SelectedIndex;
			UInt64 timeoutMs;
			if (!UInt64.TryParse(tb_oTimeout.Text, out timeoutMs)) return;
			// The text box holds milliseconds, while the analysis works in microseconds, so 5
			// becomes 5,000. Text that does not parse changes nothing, and 0 starts nothing.
			this.analizeTimeout = timeoutMs * 1000;
			if (analizeTimeout > 0)
			{
				btn_startAnalize.IsEnabled = false;
				tb_status.Text = "解析中・・・";
				// Cleared before the request flag is raised, so the thread starts on a fresh table
				// and an empty list.
				clearAll();                     // 解析結果をクリア
				var caretPos = rtb_oList.CaretPosition;
				if (caretPos != null)
				{
					// Runs while the flag is still false. With the list now empty, it clears the
					// detail fields and the path.
					updateRtbCursor(caretPos);
				}
				this.bRequestAnalize = true;    // 解析ループに解析リクエストを渡す	
			}

		}
		// 全データのクリア
		public void clearAll()
		{
			for (int y = 0; y < EventBase.IMG_HEIGHT; y++)
			{
				for (int x = 0; x < EventBase.IMG_WIDTH; x++)
				{
					// Timeout and polarity come from the latest start request and are copied into
					// every pixel.
					pixelTable[y, x].clear(0);
					pixelTable[y, x].timeout = analizeTimeout;
					pixelTable[y, x].pol = analizePolarity;
				}
			}
			numberOfObjects = 0;
			objectList.Clear();
		}
		// 親オブジェクトを取得（配列の先頭にあるのが親とは限らないので。。。）
		private EbObject getParentObject(List<EbObject> ol)
		{
			// The smallest objectNumber wins, and the list must not be empty. Merging always into
			// the lowest number means a touching group ends up with one label.
			EbObject rObj = ol[0];
			for (int i = 1; i < ol.Count; i++)
			{
				if (ol[i].objectNumber < rObj.objectNumber)
				{
					rObj = ol[i];
				}
			}
			return rObj;
		}
		// 親オブジェクト以外（子オブジェクト）を取得
		private EbObject getChildObject(List<EbObject> ol, EbObject op)
		{
			// Returns the lowest-numbered entry other than op, or null if every entry is op. The
			// first loop finds any other entry; the second continues from it, looking for a lower
			// number.
			EbObject rObj = null;
			int i = 0;
			for (; i < ol.Count; i++)
			{
				if (ol[i] != op)
				{
					rObj = ol[i];
					break;
				}
			}
			for (; i < ol.Count; i++)
			{
				if (ol[i] != op && ol[i].objectNumber < rObj.objectNumber)
				{
					rObj = ol[i];
				}
			}
			return rObj;
		}
		// マージリストを物体の一番小さい物体番号に上書き
		public void replaceObjectVicinity(EbObject obj, int newNumber)
		{
			// Relabels only inside obj's peakRect, which covers every pixel the object has ever
			// owned.
			for (int py = obj.peakRect.sy; py <= obj.peakRect.ey; py++)
			{
				for (int px = obj.peakRect.sx; px <= obj.peakRect.ex; px++)
				{
					if (pixelTable[py, px].objectNumber == obj.objectNumber)
					{
						pixelTable[py, px].objectNumber = newNumber;
					}
				}
			}
		}
		// 物体領域の非表示ピクセルを削除
		public void removeObjectVicinity(EbObject obj, UInt64 t)
		{
			// Frees owned pixels that are no longer active at t and lowers numPixels to match.
			// Passing UInt64.MaxValue frees every owned pixel whose tLast plus timeout stays below
			// that maximum.
			for (int py = obj.peakRect.sy; py <= obj.peakRect.ey; py++)
			{
				for (int px = obj.peakRect.sx; px <= obj.peakRect.ex; px++)
				{
					EbPixel p = pixelTable[py, px];
					if (p.objectNumber == obj.objectNumber)
					{
						if (!p.IsValid(t))
						{
							p.objectNumber = EbPixel.NOT_OBJECT;
							obj.numPixels--;
						}
					}
				}
			}
		}
		// 物体範囲を隣接ピクセルから四近接で拡大
		public void searchObjectVicinity(EbObject obj, EbPixel pxl, UInt64 t)
		{
			// Offsets of the four edge neighbours: left, up, right and down.
			shortPoint[] inc = {
				new shortPoint(-1, 0), new shortPoint(0, -1), new shortPoint(1, 0), new shortPoint(0, 1)
			};
			foreach (shortPoint ip in inc)
			{
				shortPoint cp = new shortPoint((short)(pxl.p.x + ip.x), (short)(pxl.p.y + ip.y));
				if (cp.IsInImageArea())
				{
					EbPixel p = pixelTable[cp.y, cp.x];
					int num = p.objectNumber;
					// A free neighbour joins only if it is active at t. It is then labelled and
					// queued, so its own neighbours are checked later.
					if (num == EbPixel.NOT_OBJECT)
					{
						if (p.IsValid(t))
						{
							obj.addPixel(p);
							pixelTable[cp.y, cp.x].objectNumber = obj.objectNumber;
							// 近接ピクセルを物体の探索ピクセル配列へ
							bool bFlag = false;
							// Skips pixels already in the queue, compared by position.
							for (int pi = 0; pi < obj.vicinityList.Count; pi++)
							{
								if (obj.vicinityList[pi].p.x == cp.x && obj.vicinityList[pi].p.y == cp.y)
								{
									bFlag = true;
									break;
								}
							}
							if (!bFlag)
							{
								obj.vicinityList.Add(p);
							}
						}
					}
					// マージリストに同種物体がなければ追加
					else if (num != obj.objectNumber)
					{
						// A neighbour owned by another object means the two objects touch, so that
						// object is recorded once for merging.
						EbObject pm = objectList.Find(x => x.objectNumber == num);
						EbObject eo = obj.mergeList.Find(x => x.objectNumber == num);
						if (eo == null)
						{
							obj.mergeList.Add(pm);
						}

					}
				}
			}

		}

		// 物体の認識
		void processObjectDetect(UInt64 tNow)   // tNowでは解析時間相当
		{
			// tNow is the window start, so t is the window end, and IsValid(t) keeps exactly the
			// pixels that had an accepted event since the window start. Example with timeout
			// 5,000: the window 10,000 to 15,000 gives t 15,000, so tLast 10,000 is active but
			// 9,999 is not.
			var t = tNow + analizeTimeout;      // 解析時間相当から物体滞在時間を延長
			for (int py = 0; py < EventBase.IMG_HEIGHT; py++)
			{
				for (int px = 0; px < EventBase.IMG_WIDTH; px++)
				{
					// 全ピクセルを走査
					if (pixelTable[py, px].objectNumber == EbPixel.NOT_OBJECT)
					{
						var pxl = pixelTable[py, px];
						if (pxl.IsValid(t))
						{
							// 物体の登録
							numberOfObjects++;
							// Each free active pixel, in raster order, seeds a new object with the
							// next number.
							EbObject obj = new EbObject(numberOfObjects, pxl, pixelTable, objectList);
							objectList.Add(obj);
							pixelTable[py, px].objectNumber = numberOfObjects;

							// 周囲４画素を探索して物体の探索ピクセル配列に登録
							searchObjectVicinity(obj, pxl, t);

							// 探索ピクセル配列を全部調べるまで探索ループ
							while (obj.vicinityList.Count > 0)
							{
								// 探索ピクセル配列を先頭からひとつずつ取り出して周囲4画素探索
								EbPixel cpxl = obj.vicinityList[0];
								// Breadth-first fill: the pixel at the front of the queue is
								// expanded and only then removed. Pixels added meanwhile are
								// handled in order, until the whole connected region is labelled.
								searchObjectVicinity(obj, cpxl, t);
								obj.vicinityList.RemoveAt(0);
							}

							// マージリストが空でない場合、小さい物体番号に書き換えマージする
							if (obj.mergeList.Count > 0)
							{
								// The new object joins its own merge list, so the lowest number
								// among all touching objects becomes the parent. Example: new
								// object 7 touching 3 and 5 gives [3, 5, 7]. Objects 5 and then 7
								// are merged into 3 and removed, leaving one entry.
								obj.mergeList.Add(obj);
								while (obj.mergeList.Count > 1)
								{
									EbObject pObject = getParentObject(obj.mergeList);
									// 子オブジェクトを親にマージ
									EbObject cObject = getChildObject(obj.mergeList, pObject);
									pObject.mergeObject(cObject);
									// 子オブジェクトの物体番号を親に書き換え
									replaceObjectVicinity(cObject, pObject.objectNumber);
									// 親以外のオブジェクトを物体リストから削除
									obj.mergeList.RemoveAt(obj.mergeList.IndexOf(cObject));
									// Each child is dropped from objectList; its pixels now carry
									// the parent's number.
									EbObject removeObject = objectList.Find(o => o.objectNumber == cObject.objectNumber);
									objectList.RemoveAt(objectList.IndexOf(removeObject));
								}
								obj.mergeList.Clear();
							}

						}
					}
				}
				// 物体が見つからないまま更新時間が読み取り時間の２ライン前になったら物体消去
				for (int i = 0; i < objectList.Count; i++)
				{
					var obj = objectList[i];
					if (obj.peakRect.ey < (py - 5))  // キャリブレーション見込みで５ライン後までのびる
					{
						// Only small regions are dropped: an area under 25 is freed and removed
						// once the scan is more than five rows below the object's lowest row.
						// Example: at row 30, an object whose peakRect ends at row 24 is checked.
						if (obj.getAreaSize() < 25)
						{
							removeObjectVicinity(obj, UInt64.MaxValue);
							objectList.RemoveAt(objectList.IndexOf(obj));
							i--;	// the next object has moved into slot i
						}
					}

				}
			}

			// 物体リスト処理
			for (int i = 0; i < objectList.Count; i++)
			{
				var obj = objectList[i];
				// 物体領域で期限切れのピクセルをクリア
				removeObjectVicinity(obj, t);
				// An object with live pixels records the centre of this window's box as a
				// trajectory point, sets beginPoint only the first time, and collapses its box to
				// that centre so the next window measures a fresh extent.
				if (obj.numPixels > 0)
				{
					//画面表示物体の平均位置を物体配列の終了位置に上書き
					shortPoint p = obj.getCenter();
					if (!obj.beginPoint.IsValid())
					{
						obj.beginPoint.Set(p);
					}
					obj.lastPoint.Set(p);
					obj.throughPoint.Add(p);
					obj.rect.sx = p.x;
					obj.rect.ex = p.x;
					obj.rect.sy = p.y;
					obj.rect.ey = p.y;
				}
				else
				{
					// An object with no live pixels left is dropped only if it lived for less than
					// one timeout. Longer-lived objects stay in the list as finished trajectories.
					if (obj.tLast - obj.tBegin < analizeTimeout)
					{
						objectList.RemoveAt(i);
						i--;	// the next object has moved into slot i
					}
				}

			}
		}
		// 物体の解析スレッド
		void thread_analize()
		{
			// Recording time of the last screen refresh, reset at the start of each pass.
			UInt64 t_update = 0;

			while (!bClosing)
			{
				// Analysis waits while indexing is requested, since both use ev.
				if (bRequestAnalize == true && bRequestIndex == false)
				{
					t_update = 0;
					// Steps through the recording one window at a time, [t, t + analizeTimeout).
					// Each step relies on analizeTimeout being above zero, which the start button
					// checks.
					for (UInt64 t = ev.beginTime; t < ev.lastTime; t += analizeTimeout)
					{
						// 画像をクリアしてから指定時間でデコード
						ev.clearImage();
						ev.decodeUntilTime(rawData, t, t + analizeTimeout, analizePolarity);

						// デコードされたイベント単位ループ
						for (int i = 0; i < ev.eventList.Count; i++)
						{
							EventBase.Event e = ev.eventList[i];
							shortPoint p = new shortPoint((short)e.x, (short)e.y);
							// Events outside the image are ignored. Each of the rest marks its
							// pixel active, unless the pixel's polarity filter rejects it.
							if (p.IsInImageArea())
							{
								pixelTable[p.y, p.x].Update(e);
							}
						}
						// 物体認識
						processObjectDetect(t);
						// 物体ピクセルを画像に書き込む
						for (int py = 0; py < EventBase.IMG_HEIGHT; py++)
						{
							for (int px = 0; px < EventBase.IMG_WIDTH; px++)
							{
								// Object pixels are flagged on top of the decoded image so
								// updateImage can colour them.
								if (pixelTable[py, px].objectNumber != EbPixel.NOT_OBJECT)
								{
									ev.image[py, px] |= EventBase.ATTR_OBJECT;
								}
							}
						}
						// Screen refresh is limited to once per 200 ms of recording time. Invoke waits
						// for it, so the object list and image are not changed while it reads them.
						if (t >= (t_update + 200 * 1000))
						{
							t_update = t;
							// Percentage of the recording covered. Example: begin 0, last
							// 10,000,000 and t 2,500,000 give 25.
							int progress = (int)((t - ev.beginTime) * 100 / (ev.lastTime - ev.beginTime));
							this.Dispatcher.Invoke(DispatcherPriority.Background, (Action)(() =>
							{
								// 物体配列に位置情報（中心）を画像配列に書き込む（表示スレッドに渡す）
								updateImage();
								viewObjectList(0);
								tb_status.Text = "解析中・・・" + progress.ToString() + "%";
							}));
						}
					}

					// Cleared first, so the callback below may read the object list again.
					bRequestAnalize = false;
					// BeginInvoke does not wait for the UI. The UI re-enables the button and
					// rebuilds the list after analysis has ended.
					this.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
					{
						tb_status.Text = "";
						btn_startAnalize.IsEnabled = true;
						viewObjectList(0);
						var caretPos = rtb_oList.CaretPosition;
						if (caretPos != null)
						{
							updateRtbCursor(caretPos);
						}
					}));
				}
				else
				{
					// Idle polling; the loop also ends within about 100 ms after bClosing is set.
					Thread.Sleep(100);
				}
			}
		}
		//物体リストを表示
		private void viewObjectList(int cursor)
		{
			// Builds a new document with one line per object, numbered from 1, showing tBegin in
			// microseconds and the begin point. The line at index cursor is highlighted. Line
			// order matches objectList, and updateRtbCursor relies on that.
			FlowDocument fd = new FlowDocument();
			Paragraph p = new Paragraph();
			for (int i = 0; i < objectList.Count; i++)
			{
				EbObject obj = objectList[i];
				int num = i + 1;	// 物体番号を1スタートに変更
				Run r = new Run(string.Format("{0,4} {1:#,0}us ({2},{3})\n", num, obj.tBegin, obj.beginPoint.x, obj.beginPoint.y));
				r.Background = (i == cursor) ? System.Windows.Media.Brushes.LightGray : null;
				p.Inlines.Add(r);
			}
			fd.Blocks.Add(p);
			rtb_oList.Document = fd;
		}
		// 物体領域の一番大きいピクセルを物体画層に写し込む
		void addObjectImage(int objectNumber)
		{
			// Flags every pixel owned by objectNumber in ev.image, scanning the whole table.
			for (int py = 0; py < EventBase.IMG_HEIGHT; py++)
			{
				for (int px = 0; px < EventBase.IMG_WIDTH; px++)
				{
					if (pixelTable[py, px].objectNumber == objectNumber)
					{
						ev.image[py, px] |= EventBase.ATTR_OBJECT;
					}
				}
			}
		}
		// 物体リストカーソルが移動した場合
		private void updateRtbCursor(TextPointer caretPos)
		{
			// The analysis thread changes the object list until it clears bRequestAnalize.
			if (bRequestAnalize) return;
			// 背景色を適用する範囲を定義
			var pointerPre = caretPos.GetLineStartPosition(-50);
			if (pointerPre == null) pointerPre = caretPos.DocumentStart;
			var pointerCurrent = caretPos.GetLineStartPosition(0);
			var pointerNext = pointerCurrent.GetLineStartPosition(1);
			var pointerNext2 = pointerCurrent.GetLineStartPosition(50);
			if (pointerNext2 == null) pointerNext2 = caretPos.DocumentEnd;
			if (pointerNext == null) pointerNext = pointerNext2;

			var textRangeBefore = new TextRange(pointerPre, pointerCurrent);
			textRangeBefore.ApplyPropertyValue(TextElement.BackgroundProperty, null);
			var textRangeCurrent = new TextRange(pointerCurrent, pointerNext);
			textRangeCurrent.ApplyPropertyValue(TextElement.BackgroundProperty, System.Windows.Media.Brushes.LightGray);

			var textRangeAfter = new TextRange(pointerNext, pointerNext2);
			textRangeAfter.ApplyPropertyValue(TextElement.BackgroundProperty, null);

			// Lets the dispatcher paint the new highlight before the slower work below.
			DoEvents();     // 表示状態を更新

			// caretPosの行番号を確認
			int lineCount = 0;
			// Counts the line starts at or above the caret; subtracting one gives the caret's
			// zero-based line. Example: on the third line, offsets 0, 1 and 2 exist, so lineCount
			// ends at 3 and becomes 2.
			while (caretPos.GetLineStartPosition(-lineCount) != null)
			{
				lineCount++;
			}
			lineCount -= 1;
			// A line past the last object, such as the empty end after the final newline or any
			// line of an empty list, clears every detail field.
			if (lineCount >= objectList.Count)
			{
				path_guide.Data = null;
				// 取り残されたため消去
				tb_oBeginPos.Text = "";
				tb_oLastPos.Text = "";
				tb_oBeginTime.Text = "";
				tb_oLastTime.Text = "";
				tb_oBeginSpeed.Text = "";
				tb_oLastSpeed.Text = "";
				tb_oAverageSpeed.Text = "";
				tb_oBeginAngle.Text = "";
				tb_oLastAngle.Text = "";
				tb_oAverageAngle.Text = "";
				tb_oAngularVelocity.Text = "";
				return;
			}
			var obj = objectList[lineCount];
			UInt64 viewRange = 0;
			// Picks the smallest range, from 1 ms upward, that is longer than the object's
			// lifetime. Example: a lifetime of 4,000 µs selects 5 ms, which is index 5.
			for (int t = 3; t < viewRangeTime.Length; t++)
			{
				viewRange = viewRangeTime[t];
				if (obj.tLast - obj.tBegin < viewRange)
				{
					this.cb_viewRange.SelectedIndex = t;
					break;
				}
			}
			// Centres the window on the object. Example: tBegin 10,000, tLast 14,000, range 5,000
			// give 9,500. A window that would start before 0 starts at 0.
			UInt64 viewFrom = Math.Max(obj.tBegin + ((obj.tLast - obj.tBegin) / 2), viewRange / 2) - (viewRange / 2);
			this.sl_viewPosition.Value = viewFrom;
			// The zoom sliders mark the object's own lifetime inside the centred window.
			this.sl_zoomMin.Value = obj.tBegin;
			this.sl_zoomMax.Value = obj.tLast;
			// Path in image pixel coordinates, from the begin point through each recorded centre
			// to the last point.
			PathFigure myPathFigure = new PathFigure();
			myPathFigure.StartPoint = new System.Windows.Point(obj.beginPoint.x, obj.beginPoint.y);
			PathSegmentCollection myPathSegmentCollection = new PathSegmentCollection();

			for (int k = 0; k < obj.throughPoint.Count; k++)
			{
				LineSegment myLineSegment = new LineSegment();
				myLineSegment.Point = new System.Windows.Point(obj.throughPoint[k].x, obj.throughPoint[k].y);
				myPathSegmentCollection.Add(myLineSegment);
			}
			LineSegment myLineSegment1 = new LineSegment();
			myLineSegment1.Point = new System.Windows.Point(obj.lastPoint.x, obj.lastPoint.y);
			myPathSegmentCollection.Add(myLineSegment1);
			myPathFigure.Segments = myPathSegmentCollection;
			PathFigureCollection myPathFigureCollection = new PathFigureCollection();
			myPathFigureCollection.Add(myPathFigure);
			PathGeometry myPathGeometry = new PathGeometry();
			myPathGeometry.Figures = myPathFigureCollection;
			path_guide.Data = myPathGeometry;
			tb_oBeginPos.Text = obj.beginPoint.ToString();
			tb_oLastPos.Text = obj.lastPoint.ToString();
			// Times are shown in milliseconds: the microsecond value divided by 1000.
			tb_oBeginTime.Text = getTimeStrMS((UInt32)(obj.tBegin / 1000));
			tb_oLastTime.Text = getTimeStrMS((UInt32)(obj.tLast / 1000));

			// 移動距離から速度を計算
			int count = obj.throughPoint.Count;
			// Each step between consecutive centres spans one analysis window, so speed is in
			// pixels per millisecond. Example: centres (10,10) and (13,14) are 5 apart, and with a
			// 5,000 µs timeout that gives 1.000. The average is the mean of all step speeds.
			if (count >= 2)
			{
				double v = obj.throughPoint[0].Distance(obj.throughPoint[1]);
				double vs = v / (analizeTimeout / 1000.0);
				tb_oBeginSpeed.Text = vs.ToString("F3");
				v = obj.throughPoint[count - 2].Distance(obj.throughPoint[count - 1]);
				vs = v / (analizeTimeout / 1000.0);
				tb_oLastSpeed.Text = vs.ToString("F3");
				vs = 0;
				for (int i = 0; i < count - 1; i++)
				{
					v = obj.throughPoint[i].Distance(obj.throughPoint[i + 1]);
					vs += v / (analizeTimeout / 1000.0);
				}
				vs /= count - 1;
				tb_oAverageSpeed.Text = vs.ToString("F3");
			}
			// 移動距離から角度を計算
			if (count >= 2)
			{
				// Angles come from shortPoint.Angle, in degrees clockwise from up.
				double d = obj.throughPoint[0].Angle(obj.throughPoint[1]);
				double prev = d;
				double ntotal = d;
				double vtotal = 0.0f;
				int avnum = 1;
				tb_oBeginAngle.Text = d.ToString("F3");
				d = obj.throughPoint[count - 2].Angle(obj.throughPoint[count - 1]);
				tb_oLastAngle.Text = d.ToString("F3");
				// Later steps are summed into ntotal. A step whose sign differs from the running
				// sum gets 360 added or subtracted, so headings on either side of ±180 do not
				// cancel. Example: 170 then -170 sums to 360 and averages to 180. Zero-length
				// steps give NaN and are skipped.
				for (int i = 1; i < count - 1; i++)
				{
					d = obj.throughPoint[i].Angle(obj.throughPoint[i + 1]);
					if (!d.Equals(double.NaN))
					{
						if ((ntotal >= 0.0f && d >= 0.0f) || (ntotal < 0.0f && d < 0.0f)) ntotal += d;
						else if (ntotal >= 0.0f) ntotal += d + 360f;
						else ntotal += d - 360f;
						// vtotal sums prev - d for each step, so a clockwise turn from 10 to 20
						// adds -10.
						vtotal += prev - d;
						prev = d;
						avnum++;
					}
				}
				if (avnum > 0)
				{
					ntotal /= avnum;
				}
				// Folds the average back into the range -180 to 180.
				if (ntotal > 180f)
				{
					ntotal -= 360f;
				}
				else if (ntotal < -180f)
				{
					ntotal += 360f;
				}
				tb_oAverageAngle.Text = ntotal.ToString("F3");
				// One step, or only NaN steps after the first, give no change of angle: 0.
				if (avnum > 1) vtotal /= avnum - 1;
				tb_oAngularVelocity.Text = vtotal.ToString("F3");
			}

		}
		private void rtb_oList_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// Up and Down show the object on the neighbouring line. Down does not move to a line
			// start that equals DocumentEnd. The key event is always marked handled.
			if (e.Key == Key.Up)
			{
				var pointer = rtb_oList.CaretPosition.GetLineStartPosition(-1);
				if (pointer != null) updateRtbCursor(pointer);
			}
			else if (e.Key == Key.Down)
			{
				var caretPos = rtb_oList.CaretPosition;
				var pointer = caretPos.GetLineStartPosition(1);
				if (pointer != null)
				{
					if (pointer != caretPos.DocumentEnd)
					{
						updateRtbCursor(pointer);
					}
				}
			}
			e.Handled = true;
		}

		private void rtb_oList_SelectionChanged(object sender, RoutedEventArgs e)
		{
			// A caret move shows the object on the caret's line.
			updateRtbCursor(rtb_oList.CaretPosition);
		}
		#endregion
		public MainWindow()
		{
			InitializeComponent();
			InitalizeTrajectoryTab();			// 物体解析の初期化

			// 表示レンジ
			this.cb_viewRange.Items.Clear();
			for (int i = 0; i < viewRangeStr.Length; i++)
			{
				this.cb_viewRange.Items.Add(viewRangeStr[i]);
			}
			this.cb_viewRange.SelectedIndex = 0;
			// 極性
			this.cb_polarity.Items.Clear();
			for (int i = 0; i < polarityStr.Length; i++)
			{
				this.cb_polarity.Items.Add(polarityStr[i]);
			}
			this.cb_polarity.SelectedIndex = 0;
			// 初期化
			updateMainTimeBar();
			updateSubTimeBar();

			// インデックス生成スレッド
			th_index = new Thread(thread_index);
			th_index.Priority = ThreadPriority.BelowNormal;
			th_index.Start();
			do { } while (th_index.IsAlive == false);
		}

		// Paint！
		public void DoEvents()
		{
			// Runs a nested dispatcher loop until a Background-priority callback ends it. All
			// queued work of higher priority, such as rendering and input, is therefore processed
			// first.
			var frame = new DispatcherFrame();
			var cb = new DispatcherOperationCallback((f) => { (f as DispatcherFrame).Continue = false; return null; });
			Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, cb, frame);
			Dispatcher.PushFrame(frame);
		}



		// すべてのキーを無効
		private void tb_inhibit_all_keys(object sender, System.Windows.Input.KeyEventArgs e)
		{
			e.Handled = true;
		}
		// 数字キー以外を無効
		private void tb_inhibit_non_num_keys(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// Allows only top-row and keypad digits plus Backspace. With Shift held, every key is
			// blocked, shifted digit keys included.
			if (!(e.Key >= Key.D0 && e.Key <= Key.D9))
			{
				if (!(e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9))
				{
					if (e.Key != Key.Back)
					{
						e.Handled = true;
					}
				}
			}
			// SHIFTキー押下時は何もしない
			if (System.Windows.Forms.Control.ModifierKeys == System.Windows.Forms.Keys.Shift)
			{
				e.Handled = true;
				return;
			}
		}
		private void MainWindow_Closed(object sender, EventArgs e)
		{
			// Both worker loops check this flag and end after their current step or sleep.
			bClosing = true;
		}
		private void menu_about_Click(object sender, RoutedEventArgs e)
		{
			// Shows the build text in a modal dialog owned by this window.
			AboutDialog about = new AboutDialog();
			about.Owner = GetWindow(this);
			about.tb_build.Text = this.tb_build.Text;
			about.ShowDialog();
		}


		string getTimeStr(UInt64 t)
		{
			// Formats microseconds as seconds, milliseconds and microseconds, padding the lower
			// parts to three digits once a higher part is shown. Examples: 1,234,567 gives "1s
			// 234ms 567us", and 2,500 gives "2ms 500us". The tests are strictly greater-than, so
			// exactly 1,000 gives "1000us".
			string rs = "";
			int sec = 0;
			int msec = 0;
			if (t > 1000000)
			{
				sec = (int)(t / 1000000);
				rs = sec.ToString() + "s ";
				t = t - (UInt64)sec * 1000000;
			}
			if (t > 1000)
			{
				msec = (int)(t / 1000);
				if (sec > 0)
					rs += String.Format("{0:D3}", msec) + "ms ";
				else
					rs += msec.ToString() + "ms ";
				t = t - (UInt64)msec * 1000;
			}
			if (sec > 0 || msec > 0)
				rs += String.Format("{0:D3}", t) + "us";
			else
				rs += t.ToString() + "us";
			return rs;
		}
		string getTimeStrMS(UInt32 t)
		{
			// Does the same for a millisecond value: 12,345 gives "12s 345ms", and 45 gives
			// "45ms".
			string rs = "";
			int sec = 0;
			if (t > 1000)
			{
				sec = (int)(t / 1000);
				rs = sec.ToString() + "s ";
				t = t - (UInt32)(sec * 1000);
			}
			if (sec > 0)
				rs += String.Format("{0:D3}", t) + "ms";
			else
				rs += t.ToString() + "ms";
			return rs;
		}
		void updateInfo()
		{
			this.tb_beginTime.Text = getTimeStr(ev.beginTime);
			this.tb_lastTime.Text = getTimeStr(ev.lastTime);
			this.tb_sliderBeginTime.Text = this.tb_beginTime.Text;
			this.tb_sliderLastTime.Text = this.tb_lastTime.Text;
			this.tb_numPosEvents.Text = string.Format("{0:#,0}", ev.numPosEvent);
			this.tb_numNegEvents.Text = string.Format("{0:#,0}", ev.numNegEvent);
			// MainTimeBarを更新
			this.sl_viewPosition.Minimum = ev.beginTime;
			// The slider holds the window start, so its maximum leaves room for one full window
			// before lastTime.
			this.sl_viewPosition.Maximum = ev.lastTime - viewRangeTime[this.cb_viewRange.SelectedIndex];
			updateMainTimeBar();
			// SubTimeBarを更新
			updateSubTimeBar();
		}


		// EBファイルの選択
		private void menu_open_Click(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
			ofd.FileName = "";
			ofd.Title = "RAWファイルを指定してください";
			ofd.Filter = "RAW (*.raw)|*.raw";
			ofd.RestoreDirectory = true;
			ofd.CheckFileExists = true;
			if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				// Shows the wait cursor before the blocking read; updateView clears it later.
				this.Cursor = System.Windows.Input.Cursors.Wait;
				// Lets the cursor change paint before the read starts.
				DoEvents();
				System.Threading.Thread.Sleep(100);
				rawFilename = ofd.FileName;
				// Displays only the part of the path after the last backslash.
				tb_fileName.Text = rawFilename.Substring(rawFilename.LastIndexOf(@"\") + 1);
				FileStream r_fs = null;
				try
				{
					r_fs = new FileStream(rawFilename, FileMode.Open, FileAccess.Read);
					if (fsReadHeader(r_fs) == false)
					{
						return;
					}
					FileInfo fi = new FileInfo(rawFilename);
					// rawData holds just the bytes after the header.
					rawData = new byte[fi.Length - r_fs.Position];
					// Read may return fewer bytes than asked for; the count actually read is what
					// gets indexed and shown.
					rawDataLength = r_fs.Read(rawData, 0, rawData.Length);
					this.tb_fileSize.Text = String.Format("{0:#,0}", rawDataLength);
				}
				catch (Exception ex)
				{
					this.Cursor = null;
					MessageBox.Show(this, ex.Message, tb_fileName.Text);
					return;
				}
				finally
				{
					// Closes the file on every path: after the read, an early return or a throw.
					if (r_fs != null) r_fs.Close();
				}
			}
			// Also reached when the dialog is cancelled, which re-indexes the data already loaded.
			// The early returns above skip this.
			ev.clearIndex();
			updateInfo();
			updateView();
			// Set last, after the index is cleared, so thread_index starts on the new data.
			bRequestIndex = true;
		}
		// バイナリモードファイル読み込みから、文字列読み込みに必要な分だけ取得する
		private string fsGetString(FileStream fs)
		{
			// Reads one header line that begins with '%', casting each byte to one char, and
			// returns it without the newline. At end of file, or when the next byte is not '%', it
			// returns an empty string. In the second case it steps back one byte, so that byte
			// stays the first data byte.
			string s = "";
			int d = fs.ReadByte();
			if (d == -1)
				return s;
			char c = (char)d;
			if (c != '%')
			{
				fs.Position -= 1;
				return s;
			}
			s += "%";						// comment
			while ((d = fs.ReadByte()) != -1)
			{
				c = (char)d;
				if (c == '\n') return s;
				s += c.ToString();
			}
			return s;
		}
		// raw ヘッダーの解析
		private bool fsReadHeader(FileStream fs)
		{
			// Reads '%' lines until one comes back empty, meaning data begins. Each line,
			// including one containing "end", is checked for a format tag, which resets ev's
			// decoder, or for a camera name, taken as the text after the last space.
			bool loop = true;
			while (loop)
			{
				string s = fsGetString(fs);
				// Reading also stops at an "end" line.
				if (s.Length == 0) loop = false;
				else if (s.Contains("end")) loop = false;

				if (s.Contains("evt 3.0"))
				{
					ev.resetDecoder(EventBase.FMT_EVT30);
					tb_format.Text = "EVT 3.0";
				}
				else if (s.Contains("evt 2.1"))
				{
					ev.resetDecoder(EventBase.FMT_EVT21);
					tb_format.Text = "EVT 2.1";
				}
				else if (s.Contains("evt 2.0"))
				{
					ev.resetDecoder(EventBase.FMT_EVT20);
					tb_format.Text = "EVT 2.0";
				}
				else if (s.Contains("camera_integrator_name"))
				{
					string name = s.Substring(s.LastIndexOf(" ") + 1);
					tb_camraName.Text = name;
				}
			}
			return true;
		}

		// 時間バーの更新
		private void updateMainTimeBar()
		{
			// Draws the whole recording as a 640×20 bar: white inside a one-pixel black frame,
			// with a dark blue block for the current window. Example: a position halfway through
			// gives x = 638 × 0.5 + 1 = 320. A 1 ms window over 10 s works out to 638 × 1,000 /
			// 10,000,000, which truncates to 0 and is drawn 1 pixel wide.
			UInt64 t_begin = ev.beginTime;
			UInt64 t_range = ev.lastTime - t_begin;

			Color cw = Color.FromArgb(255, 255, 255, 255);
			Color cb = Color.FromArgb(255, 0, 0, 0);
			Color cs = Color.FromArgb(255, 0, 0, 128);
			for (int py = 0; py < TIMEBAR_HEIGHT; py++)
			{
				for (int px = 0; px < TIMEBAR_WIDTH; px++)
				{
					bmp_mainTimeBar.SetPixel(px, py, cw);
				}
			}
			for (int py = 0; py < TIMEBAR_HEIGHT; py++)
			{
				bmp_mainTimeBar.SetPixel(0, py, cb);
				bmp_mainTimeBar.SetPixel(TIMEBAR_WIDTH - 1, py, cb);
			}
			for (int px = 0; px < TIMEBAR_WIDTH; px++)
			{
				bmp_mainTimeBar.SetPixel(px, 0, cb);
				bmp_mainTimeBar.SetPixel(px, TIMEBAR_HEIGHT - 1, cb);
			}
			// With an empty recording, only the frame is drawn.
			if (t_range > 0)
			{
				UInt64 viewRange = viewRangeTime[this.cb_viewRange.SelectedIndex];
				int iv_width = (int)((TIMEBAR_WIDTH - 2) * viewRange / t_range);
				if (iv_width == 0) iv_width = 1;
				int ix = (int)((TIMEBAR_WIDTH - 2) * (this.sl_viewPosition.Value - t_begin) / t_range) + 1;
				for (int py = 1; py < TIMEBAR_HEIGHT - 1; py++)
				{
					for (int px = 0; px < iv_width; px++)
					{
						if (ix + px >= 0 && ix + px < TIMEBAR_WIDTH)
							bmp_mainTimeBar.SetPixel(ix + px, py, cs);
					}
				}
			}
			// A Bitmap made with only a width and height uses 32-bit ARGB, whose bytes lie in BGRA
			// order, matching Bgra32 below.
			System.Drawing.Imaging.BitmapData bmpData = bmp_mainTimeBar.LockBits(new Rectangle(0, 0, bmp_mainTimeBar.Width, bmp_mainTimeBar.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, bmp_mainTimeBar.PixelFormat);
			try
			{
				BitmapSource src = System.Windows.Media.Imaging.BitmapSource.Create(
						bmpData.Width,
						bmpData.Height,
						bmp_mainTimeBar.HorizontalResolution,
						bmp_mainTimeBar.VerticalResolution,
						System.Windows.Media.PixelFormats.Bgra32,
						null,
						bmpData.Scan0,
						bmpData.Stride * bmpData.Height,
						bmpData.Stride);
				this.img_mainTimeBar.Source = src;
			}
			finally
			{
				bmp_mainTimeBar.UnlockBits(bmpData);
			}
		}

		// 見る位置を変更
		private void sl_viewPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			updateMainTimeBar();

			// The new window start plus the selected range becomes the zoom bar's span, which
			// resets the zoom to the whole window.
			UInt64 viewFrom = (UInt64)this.sl_viewPosition.Value;
			UInt64 viewRange = viewRangeTime[this.cb_viewRange.SelectedIndex];
			setSubTimeBarRange(viewFrom, viewFrom + viewRange);
			updateSubTimeBar();

			updateView();
		}

		// 見るレンジを変更
		private void cb_viewRange_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UInt64 viewFrom = (UInt64)this.sl_viewPosition.Value;
			UInt64 viewRange = viewRangeTime[this.cb_viewRange.SelectedIndex];
			// Paging the slider moves it by exactly one window.
			this.sl_viewPosition.Maximum = ev.lastTime - viewRange;
			this.sl_viewPosition.LargeChange = viewRange;
			this.sl_viewPosition.SmallChange = viewRange;
			updateMainTimeBar();
			setSubTimeBarRange(viewFrom, viewFrom + viewRange);
			updateSubTimeBar();

			updateView();
		}

		// 見る極性を変更
		private void cb_polarity_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Decodes the window again with the new filter.
			updateView();
		}

		// 全体時間バーの場所をクリック
		private void img_mainTimeBar_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				var p = e.GetPosition(img_view);
				UInt64 iviewRange = viewRangeTime[this.cb_viewRange.SelectedIndex];
				this.sl_viewPosition.Maximum = ev.lastTime - iviewRange;
				// Maps the click x over the whole recording and centres the window on it. Example:
				// x 320 over 10 s starting at 0 with 1 ms gives 4,999,500, then clamped to the
				// slider range; a negative start is raised to 0 before the cast to unsigned.
				UInt64 iviewFrom = (UInt64)Math.Max(0, p.X * (ev.lastTime - ev.beginTime) / TIMEBAR_WIDTH + this.sl_viewPosition.Minimum - iviewRange / 2);
				if (iviewFrom < this.sl_viewPosition.Minimum)
				{
					iviewFrom = (UInt64)this.sl_viewPosition.Minimum;
				}
				if (iviewFrom > this.sl_viewPosition.Maximum)
				{
					iviewFrom = (UInt64)this.sl_viewPosition.Maximum;
				}
				this.sl_viewPosition.Value = iviewFrom;
			}
		}
		// 副時間バーの描画
		private void updateSubTimeBar()
		{
			// The zoom bar's full width covers zoomMin's limits, which is the current window; the
			// block shows the zoomed part between the two sliders. A zero span draws nothing.
			UInt64 t_begin = (UInt64)this.sl_zoomMin.Minimum;
			UInt64 t_range = (UInt64)this.sl_zoomMin.Maximum - t_begin;
			if (t_range <= 0)
				return;

			Color cw = Color.FromArgb(255, 255, 255, 255);
			Color cb = Color.FromArgb(255, 0, 0, 0);
			Color cs = Color.FromArgb(255, 0, 0, 128);
			for (int py = 0; py < TIMEBAR_HEIGHT; py++)
			{
				for (int px = 0; px < TIMEBAR_WIDTH; px++)
				{
					bmp_subTimeBar.SetPixel(px, py, cw);
				}
			}
			for (int py = 0; py < TIMEBAR_HEIGHT; py++)
			{
				bmp_subTimeBar.SetPixel(0, py, cb);
				bmp_subTimeBar.SetPixel(TIMEBAR_WIDTH - 1, py, cb);
			}
			for (int px = 0; px < TIMEBAR_WIDTH; px++)
			{
				bmp_subTimeBar.SetPixel(px, 0, cb);
				bmp_subTimeBar.SetPixel(px, TIMEBAR_HEIGHT - 1, cb);
			}
			if (t_range > 0)
			{
				UInt64 viewRange = (UInt64)(this.sl_zoomMax.Value - this.sl_zoomMin.Value);
				int iv_width = (int)((TIMEBAR_WIDTH - 2) * viewRange / t_range);
				if (iv_width == 0) iv_width = 1;
				int ix = (int)((TIMEBAR_WIDTH - 2) * (this.sl_zoomMin.Value - t_begin) / t_range) + 1;
				for (int py = 1; py < TIMEBAR_HEIGHT - 1; py++)
				{
					for (int px = 0; px < iv_width; px++)
					{
						if (ix + px < TIMEBAR_WIDTH)
							bmp_subTimeBar.SetPixel(ix + px, py, cs);
					}
				}
			}
			System.Drawing.Imaging.BitmapData bmpData = bmp_subTimeBar.LockBits(new Rectangle(0, 0, bmp_subTimeBar.Width, bmp_subTimeBar.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, bmp_subTimeBar.PixelFormat);
			try
			{
				BitmapSource src = System.Windows.Media.Imaging.BitmapSource.Create(
						bmpData.Width,
						bmpData.Height,
						bmp_subTimeBar.HorizontalResolution,
						bmp_subTimeBar.VerticalResolution,
						System.Windows.Media.PixelFormats.Bgra32,
						null,
						bmpData.Scan0,
						bmpData.Stride * bmpData.Height,
						bmpData.Stride);
				this.img_subTimeBar.Source = src;
			}
			finally
			{
				bmp_subTimeBar.UnlockBits(bmpData);
			}
		}
		// 副時間バーのレンジを設定
		private void setSubTimeBarRange(UInt64 from, UInt64 to)
		{
			// Zero-length spans are ignored. Both sliders get the full span and sit at its ends,
			// and paging moves one twentieth of it, so 1 ms pages by 50 µs.
			UInt64 t_range = to - from;
			if (t_range == 0)
				return;
			this.tb_zoomBeginTime.Text = getTimeStr(from);
			this.tb_zoomLastTime.Text = getTimeStr(to);
			this.sl_zoomMin.Minimum = from;
			this.sl_zoomMax.Minimum = from;
			this.sl_zoomMin.Maximum = to;
			this.sl_zoomMax.Maximum = to;
			this.sl_zoomMin.Value = from;
			this.sl_zoomMax.Value = to;
			this.sl_zoomMax.LargeChange = t_range / 20;
			this.sl_zoomMin.LargeChange = t_range / 20;
			viewFrom = (UInt64)this.sl_zoomMin.Value;
			viewTo = (UInt64)this.sl_zoomMax.Value;
			if (this.tb_viewBeginTime != null)
			{
				this.tb_viewBeginTime.Text = getTimeStr(viewFrom);
			}
			if (this.tb_viewLastTime != null)
			{
				this.tb_viewLastTime.Text = getTimeStr(viewTo);
			}
			if (this.tb_viewDistanceTime != null)
			{
				this.tb_viewDistanceTime.Text = getTimeStr(viewTo - viewFrom);
			}
			updateSubTimeBar();
			updateView();
		}

		// 副時間バースライダーの場所をドラッグ
		private void sl_zoomMin_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// Keeps the lower slider at or below the upper one, then decodes the new window.
			if (this.sl_zoomMin.Value > this.sl_zoomMax.Value)
			{
				this.sl_zoomMin.Value = this.sl_zoomMax.Value;
			}
			viewFrom = (UInt64)this.sl_zoomMin.Value;
			viewTo = (UInt64)this.sl_zoomMax.Value;
			if (this.tb_viewBeginTime != null)
			{
				this.tb_viewBeginTime.Text = getTimeStr(viewFrom);
			}
			if (this.tb_viewDistanceTime != null)
			{
				this.tb_viewDistanceTime.Text = getTimeStr(viewTo - viewFrom);
			}
			updateSubTimeBar();
			updateView();
		}
		private void sl_zoomMax_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// Mirror of the lower slider: the upper one may not go below it.
			if (this.sl_zoomMax.Value < this.sl_zoomMin.Value)
			{
				this.sl_zoomMax.Value = this.sl_zoomMin.Value;
			}
			viewFrom = (UInt64)this.sl_zoomMin.Value;
			viewTo = (UInt64)this.sl_zoomMax.Value;
			if (this.tb_viewLastTime != null)
			{
				this.tb_viewLastTime.Text = getTimeStr(viewTo);
			}
			if (this.tb_viewDistanceTime != null)
			{
				this.tb_viewDistanceTime.Text = getTimeStr(viewTo - viewFrom);
			}
			updateSubTimeBar();
			updateView();
		}
		// イベントテーブルの更新をもとに、画像テーブルを書き替える---------- Sec
		private void updateImage()
		{
			// Maps each ev.image byte to a colour: 0xFF is white, any other value with bit 1 or 2
			// set is yellow, 1 is dark gray and 0 is blue. Any other value leaves that pixel's
			// previous colour.
			Color cw = Color.FromArgb(255, 255, 255, 255); // white
			Color cy = Color.FromArgb(255, 255, 255, 0);    // yello
			Color cg = Color.FromArgb(255, 30, 37, 52);     // gray

			Color cb = Color.FromArgb(255, 64, 126, 200);   // 青

			for (int py = 0; py < EventBase.IMG_HEIGHT; py++)
			{
				for (int px = 0; px < EventBase.IMG_WIDTH; px++)
				{
					byte c = ev.image[py, px];
					if (c == 0b11111111) // ポジティブイベント
					{
						bmp_view.SetPixel(px, py, cw);
					}
					else if ((c & 0b110) > 0) // 物体イベント
					{
						bmp_view.SetPixel(px, py, cy);
					}
					else if (c == 0b00000001) // ネガティブイベント
					{
						bmp_view.SetPixel(px, py, cg);
					}
					else if (c == 0b00000000) // 青
					{
						bmp_view.SetPixel(px, py, cb);
					}
				}
			}

			System.Drawing.Imaging.BitmapData bmpData = bmp_view.LockBits(new Rectangle(0, 0, bmp_view.Width, bmp_view.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, bmp_view.PixelFormat);
			try
			{
				BitmapSource view = System.Windows.Media.Imaging.BitmapSource.Create(
						bmpData.Width,
						bmpData.Height,
						bmp_view.HorizontalResolution,
						bmp_view.VerticalResolution,
						System.Windows.Media.PixelFormats.Bgra32,
						null,
						bmpData.Scan0,
						bmpData.Stride * bmpData.Height,
						bmpData.Stride);
				this.img_view.Source = view;
			}
			finally
			{
				bmp_view.UnlockBits(bmpData);
			}
		}

		// 表示状態を更新(イベントの読み出し、画面)
		private void updateView()
		{
			// Empty windows and start times above Int32.MaxValue are not decoded, nor any window
			// while the analysis thread decodes with ev.
			if (viewFrom >= viewTo || viewFrom > Int32.MaxValue || bRequestAnalize)
				return;
			// Decodes only the events between viewFrom and viewTo with the chosen polarity filter
			// into ev's image, then shows ev's positive and negative counts.
			int pol = cb_polarity.SelectedIndex;

			ev.clearImage();
			ev.decodeUntilTime(rawData, viewFrom, viewTo, pol);

			if (this.tb_viewPosEvents != null)
			{
				this.tb_viewPosEvents.Text = string.Format("{0:#,0}", ev.numPosEvent);
			}
			if (this.tb_viewNegEvents != null)
			{
				this.tb_viewNegEvents.Text = string.Format("{0:#,0}", ev.numNegEvent);
			}

			// 描画
			updateImage();
			// Ends the wait cursor set when a file is opened.
			this.Cursor = null;
		}


		// インデックス生成スレッド
		private void thread_index()
		{
			while (!bClosing)
			{
				if (bRequestIndex)
				{
					if (rawDataLength > 0)
					{
						// Indexes in 8 MiB chunks; for example, 20 MiB gives 8, 8 and 4 MiB.
						// Progress is computed in long, because p × 100 would overflow int for
						// files of about 21.5 MB or more.
						for (int p = 0; p < rawDataLength; p += INDEX_STEP)
						{
							int l = Math.Min(INDEX_STEP, rawDataLength - p);
							ev.generateIndex(rawData, p, l);

							// プログレス表示更新(インデックスしてるよ表示変更)
							String progressStr = "インデックスを作成しています " + (((long)p * 100) / rawDataLength).ToString() + "%";
							// progressStr is declared inside the loop, so each queued callback
							// shows its own chunk's percentage.
							this.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
							{
								this.tb_status.Text = progressStr;
								updateInfo();
							}));
						}
						this.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
						{
							this.tb_status.Text = "インデックスを作成しています 100%";
						}));
						DoEvents();
						System.Threading.Thread.Sleep(10);

						// プログレス表示クリア
						this.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
						{
							updateInfo();
							updateView();
							this.tb_status.Text = "";
						}));
					}
					// Cleared only after all chunks are done, so analysis cannot start on a
					// partial index.
					bRequestIndex = false;
				}
				else
				{
					Thread.Sleep(100);
				}

			}
		}
	}
}
