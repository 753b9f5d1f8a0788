/*
 * Lets the user inspect a video opened with an OpenCvSharp VideoCapture and edit a list of frame
 * trim ranges, which can be saved as an AviSynth-style line of Trim(start,end) calls joined by
 * "++". trimList holds the live edits, trimListBackup the last saved state and trimListBegin the
 * reference snapshot, and Window_Closing compares them before asking to close. Single-frame
 * requests go through DrawPreviewAsync, which reads on a worker task under a lock on the capture
 * and keeps at most one pending request to replay afterwards. Drawn frames feed a bounded FIFO
 * thumbnail cache that the scrolling strip and the neighbour-frame panel read before decoding
 * frames themselves.
 */
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace TrimViewer
{
    /// <summary>
    /// ViewerWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ViewerWindow : System.Windows.Window
    {
        /// <summary>
        /// Toggled by the D key. When true, DebugInfoUpdate fills DebugInfoListBox with the numpad,
        /// key-step, margin, panel-mode and cache settings.
        /// </summary>
        public bool IsDebug = false;
        /// <summary>
        /// When true, SoundPlayAsync and SoundPlayAsyncAsterisk play sounds and message boxes show
        /// an icon. When false, both sound methods return at once and boxes have no icon.
        /// </summary>
        public bool IsBeep = false;
        /// <summary>
        /// Set true when the user answers No to the closing dialog in Window_Closing.
        /// </summary>
        public bool IsViewerNewDataUpdateCancel { get; set; }
        /// <summary>
        /// Filled in Window_Closing. The first comes from IsTrimChangeUpdate, which compares live
        /// trims with their own Init values; the second comes from IsTrimChangeFromViewerBegin,
        /// which compares them with trimListBegin.
        /// </summary>
        public bool IsTrimChangeFromLastSave { get; set; }
        public bool IsTrimChangeFromBegin { get; set; }
        /// <summary>
        /// Both are set true after a successful avs write in ViewerTrimAvsSave.
        /// IsAvsSaveFromBeginFlag then selects which closing prompt rule applies.
        /// </summary>
        public bool IsAvsSaveFlag { get; set; }
        public bool IsAvsSaveFromBeginFlag { get; set; }
        public String TSFileName { get; set; }
        public String AvsFileName { get; set; }
        public bool UseAvsUTF8 { get; set; }
        /// <summary>
        /// Window position, recorded by Window_MouseUp when the window is not maximized and by
        /// Window_Closing when it is not minimized.
        /// </summary>
        public double OldPosX { get; set; }
        public double OldPosY { get; set; }
        /// <summary>
        /// Window size, recorded by Window_SizeChanged whenever the window is not maximized.
        /// </summary>
        public double OldWidth { get; set; }
        public double OldHeight { get; set; }
        /// <summary>
        /// Values 0 to 4 pick fixed preview sizes from 320x180 up to 1920x1080. Value 5 and any
        /// other value fit the preview grid. The numpad minus and plus keys step it within 0..5.
        /// </summary>
        public int PreviewSizeMode { get; set; }
        /// <summary>
        /// Brushes used by PreviewTrimColorUpdate. EndTrim applies when the selected trim is the
        /// last one and SelectTrim when it is another one. Suffix S is for its start frame, E for
        /// its end frame and F for frames in between. OtherTrim applies when the frame lies in a
        /// trim that is not selected. Bg brushes colour the preview grid, and Font brushes colour
        /// the frame counter and time texts.
        /// </summary>
        public System.Windows.Media.Brush BgColorEndTrimF { get; set; }
        public System.Windows.Media.Brush BgColorEndTrimS { get; set; }
        public System.Windows.Media.Brush BgColorEndTrimE { get; set; }
        public System.Windows.Media.Brush BgColorSelectTrimF { get; set; }
        public System.Windows.Media.Brush BgColorSelectTrimS { get; set; }
        public System.Windows.Media.Brush BgColorSelectTrimE { get; set; }
        public System.Windows.Media.Brush BgColorOtherTrimF { get; set; }
        public System.Windows.Media.Brush FontColorEndTrimF { get; set; }
        public System.Windows.Media.Brush FontColorEndTrimS { get; set; }
        public System.Windows.Media.Brush FontColorEndTrimE { get; set; }
        public System.Windows.Media.Brush FontColorSelectTrimF { get; set; }
        public System.Windows.Media.Brush FontColorSelectTrimS { get; set; }
        public System.Windows.Media.Brush FontColorSelectTrimE { get; set; }
        public System.Windows.Media.Brush FontColorOtherTrimF { get; set; }
        /// <summary>
        /// Entry limit of the thumbnail cache tbuff. Zero stops DrawPreviewAsync and
        /// SetPreviewPlayAsync from caching drawn frames, but strip and panel decodes still pass
        /// through TBufferThumbAdd.
        /// </summary>
        public uint ThumbBufferMax { get; set; }
        /// <summary>
        /// Folder in which ImgSaveProc writes still images.
        /// </summary>
        public string ImgSavePath { get; set; }
        /// <summary>
        /// Multiplier applied to the pitch in MouseTimerMethod while the right button is held on
        /// the thumbnail strip.
        /// </summary>
        public int MouseRightButtonMagnification { get; set; }
        /// <summary>
        /// When true, MouseTimerMethod steps single frames for pitch ±1 and reduces larger pitches
        /// by one before multiplying.
        /// </summary>
        public bool IsRightButtonInc { get; set; }
        /// <summary>
        /// When true, the neighbour panel shows four frames on each side of the current one instead
        /// of eight. The M key toggles it.
        /// </summary>
        public bool IsNearPanelMin { get; set; }
        /// <summary>
        /// Ranges 0 to 7 and is cycled by the N key. Modes 0 and 4 hide the neighbour panel. Modes
        /// 1/5, 2/6 and 3/7 show it at half, three-quarter and full thumbnail size. Modes below 4
        /// space strip cells 30 frames apart; modes 4 and above use 15.
        /// </summary>
        public int NearPanelMode { get; set; }
        /// <summary>
        /// 0 draws no labels on strip cells, 1 draws the time, 2 the frame number, and 3 both. The
        /// F key cycles it through 0..3. It also decides whether a cell that missed the cache gets
        /// a label.
        /// </summary>
        public int ThumbTimeMode { get; set; }
        /// <summary>
        /// When a lock is true, Right Ctrl with that numpad key refuses to overwrite the stored
        /// step, and NumKeyProc returns -1.
        /// </summary>
        public bool Num0_lock { get; set; }
        public bool Num1_lock { get; set; }
        public bool Num2_lock { get; set; }
        public bool Num3_lock { get; set; }
        public bool Num4_lock { get; set; }
        public bool Num5_lock { get; set; }
        public bool Num6_lock { get; set; }
        public bool Num7_lock { get; set; }
        public bool Num8_lock { get; set; }
        public bool Num9_lock { get; set; }
        /// <summary>
        /// Frame steps for numpad keys 0..9. The key moves the preview by this many frames, or
        /// backward with Left Ctrl. Right Ctrl stores the selected trim's length here instead.
        /// </summary>
        public int Num0_frame { get; set; }
        public int Num1_frame { get; set; }
        public int Num2_frame { get; set; }
        public int Num3_frame { get; set; }
        public int Num4_frame { get; set; }
        public int Num5_frame { get; set; }
        public int Num6_frame { get; set; }
        public int Num7_frame { get; set; }
        public int Num8_frame { get; set; }
        public int Num9_frame { get; set; }
        /// <summary>
        /// Comment text shown next to each numpad step in the debug list.
        /// </summary>
        public string Num0_Comment { get; set; }
        public string Num1_Comment { get; set; }
        public string Num2_Comment { get; set; }
        public string Num3_Comment { get; set; }
        public string Num4_Comment { get; set; }
        public string Num5_Comment { get; set; }
        public string Num6_Comment { get; set; }
        public string Num7_Comment { get; set; }
        public string Num8_Comment { get; set; }
        public string Num9_Comment { get; set; }
        /// <summary>
        /// Multipliers applied to page, arrow and F-key steps when Right or Left Ctrl is held. Both
        /// apply when both keys are down.
        /// </summary>
        public int CtrlRKeyMagnification { get; set; }
        public int CtrlLKeyMagnification { get; set; }
        /// <summary>
        /// Frames left off the end of the video. The last usable frame index is FrameCount - 1 -
        /// MovieEnd_SafeMargin.
        /// </summary>
        public int MovieEnd_SafeMargin { get; set; }
        /// <summary>
        /// Swaps the meaning of Right and Left Ctrl in every key handler before any other check.
        /// </summary>
        public bool IsCtrlReverse { get; set; }
        public bool IsCloseMessageBoxSkip { get; set; }
        /// <summary>
        /// Frame steps for PageUp/PageDown and the four arrow keys, passed to PreviewMove. The sign
        /// gives the direction.
        /// </summary>
        public int PageUpNum { get; set; }
        public int PageDownNum { get; set; }
        public int ArrowKeyUNum { get; set; }
        public int ArrowKeyDNum { get; set; }
        public int ArrowKeyLNum { get; set; }
        public int ArrowKeyRNum { get; set; }
        /// <summary>
        /// Strip thumbnail size in pixels. Window_Loaded copies it into
        /// scroll_frame_image_width/height, and cache entries are stored at this size.
        /// </summary>
        public int ThumbWidth { get; set; }
        public int ThumbHeight { get; set; }
        /// <summary>
        /// When false, releasing Left Shift marks the strip for rebuild without redrawing it at
        /// once.
        /// </summary>
        public bool IsLeftKeyUpReDraw { get; set; }

        /// <summary>
        /// Binds the three list boxes to their collections so that changes to the collections show
        /// immediately. It also prepares a 500 ms timer, which PreviewPlayAsync starts, to move the
        /// slider to the played frame.
        /// </summary>
        public ViewerWindow()
        {            
            InitializeComponent();
            TrimListBox.ItemsSource = this.trimList;
            CmInfoListBox.ItemsSource = this.cmInfoList;
            DebugInfoListBox.ItemsSource = this.debugInfoList;
            _timer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            _timer.Tick += DispatcherTimer_Tick;
        }


        /// <summary>
        /// Live trim ranges shown in TrimListBox. Edits, slider bars, strip bars and the saved text
        /// all come from this list. Each item's No is its 1-based position after renumbering.
        /// </summary>
        private ObservableCollection<TrimRange> trimList = new ObservableCollection<TrimRange>();
        /// <summary>
        /// Copy of the ranges as last saved, rewritten by TrimListOverWriteFromNewTrim after each
        /// successful save.
        /// </summary>
        private List<TrimRange> trimListBackup = new List<TrimRange>();
        /// <summary>
        /// Reference snapshot, rewritten by TrimBeginOverWriteFromNewTrim and after each save.
        /// Window_Closing compares against it and TrimListRollBackBeginData restores from it.
        /// </summary>
        private List<TrimRange> trimListBegin = new List<TrimRange>();
        /// <summary>
        /// avsTrim情報の初期化
        /// </summary>
        public void TrimInitialize(){
            // Empties all three trim lists; the bound list box empties together with trimList.
            this.trimList.Clear();
            this.trimListBackup.Clear();
            this.trimListBegin.Clear();
        }

        /// <summary>
        /// True until Window_Loaded has opened the video and laid out the panels. While it is set,
        /// UpdateThumb does nothing and TrimListBox_SelectionChanged skips the slider update. It
        /// also keeps Window_Loaded's body from running twice.
        /// </summary>
        private bool IsInitFlag = true;
        /// <summary>
        /// Frame index currently shown in PreviewImage. It starts at -1 so the first draw is never
        /// rejected as a repeat of the frame already shown.
        /// </summary>
        private int NowDispPreviewFrameNum = -1;
        /// <summary>
        /// Busy flag for a preview fetch. UpdateThumb also sets it while building the strip, so
        /// DrawPreviewAsync parks requests instead of seeking the shared capture during that work.
        /// </summary>
        private bool NowSetPreviewDraw = false;
        /// <summary>
        /// A still-image request made while a preview draw was running. DrawPreviewAsync runs it
        /// with the WaitImgSave_ values after the draw. Only the latest request's arguments are
        /// kept.
        /// </summary>
        private bool IsWaitImgSave = false;
        private String WaitImgSave_ext = "";
        private bool WaitImgSave_change = true;
        private bool WaitImgSave_fhd = true;

        private void WriteFrameInfo(String mess, System.Windows.Media.Brush brush)
        {
            this.FrameInfo.Text = mess;
        }

        private void ViewerWindowRoot_ContentRendered(object sender, EventArgs e)
        {

        }
        /// <summary>
        /// avsTrim情報の順番を正す
        /// </summary>
        public void TrimInitRenumber(){
            // Sorts the backup, begin and live lists by Start and renumbers No from 1 in each.
            // Items are rebuilt as new objects, so references taken before the call no longer
            // belong to the lists.
            this.TrimListReNumber(this.trimListBackup);
            this.TrimListReNumber(this.trimListBegin);
            this.TrimListObservableCollectionReNumber();
        }
        /// <summary>
        /// avsTrim情報の追加
        /// </summary>
        /// <param name="no"></param>
        /// <param name="start"></param> 0から始まる
        /// <param name="end"></param> 0から始まる
        /// <param name="isChange"></param>
        /// <param name="iniStart"></param>
        /// <param name="iniEnd"></param>
        public void TrimAdd(int no, int start, int end, bool isChange, int iniStart, int iniEnd){
            // Appends without sorting or overlap checks, so call TrimInitRenumber after the last
            // add to make No and order agree. Start and End are 0-based frame indices, and
            // InitStart/InitEnd are the values IsTrimChangeUpdate compares against.
            TrimRange tr = new TrimRange();
            tr.No = no;
            tr.Start = start;
            tr.End = end;
            tr.IsChange = isChange;
            tr.InitStart = iniStart;
            tr.InitEnd = iniEnd;
            this.trimList.Add(tr);
        }
        /// <summary>
        /// avsTrim情報の初期情報の追加
        /// </summary>
        /// <param name="no"></param>
        /// <param name="start"></param> 0から始まる
        /// <param name="end"></param> 0から始まる
        /// <param name="isChange"></param>
        /// <param name="iniStart"></param>
        /// <param name="iniEnd"></param>
        public void TrimBackupAdd(int no, int start, int end, bool isChange, int iniStart, int iniEnd)
        {
            // Same as TrimAdd, but fills trimListBackup, the last-saved state.
            TrimRange tr = new TrimRange();
            tr.No = no;
            tr.Start = start;
            tr.End = end;
            tr.IsChange = isChange;
            tr.InitStart = iniStart;
            tr.InitEnd = iniEnd;
            this.trimListBackup.Add(tr);
        }

        /// <summary>
        /// 情報をRevertBackに格納する
        /// </summary>
        /// <param name="tl"></param>
        public void TrimListPopNewTrimData(List<TrimRange> tl, bool isReset)
        {
            // Copies the live ranges into tl as new objects, so later edits do not reach tl. With
            // isReset, the live items' IsChange flags are cleared after copying, and tl keeps the
            // flags they had before.
            tl.Clear();
            foreach(TrimRange tr in this.trimList)
            {
                TrimRange newTrim = new TrimRange();
                newTrim.No = tr.No;
                newTrim.Start = tr.Start;
                newTrim.End = tr.End;
                newTrim.IsChange = tr.IsChange;
                newTrim.InitStart = tr.InitStart;
                newTrim.InitEnd = tr.InitEnd;
                if (isReset)
                {
                    tr.IsChange = false;
                }
                tl.Add(newTrim);
            }
        }
        /// <summary>
        /// セーブデータを格納する
        /// </summary>
        /// <param name="tl"></param>
        /// <param name="isReset"></param>
        public void TrimPopSaveData(List<TrimRange> tl, bool isReset)
        {
            // Copies the last-saved ranges into tl the same way. Here isReset clears IsChange on
            // the backup items, not on the copies.
            tl.Clear();
            foreach (TrimRange tr in this.trimListBackup)
            {
                TrimRange newTrim = new TrimRange();
                newTrim.No = tr.No;
                newTrim.Start = tr.Start;
                newTrim.End = tr.End;
                newTrim.IsChange = tr.IsChange;
                newTrim.InitStart = tr.InitStart;
                newTrim.InitEnd = tr.InitEnd;
                if (isReset)
                {
                    tr.IsChange = false;
                }
                tl.Add(newTrim);
            }
        }
        /// <summary>
        /// 最初用データに差し替え
        /// </summary>
        public void TrimListRollBackBeginData()
        {
            // Discards current edits by rebuilding trimList from copies of trimListBegin. Because
            // they are copies, later edits leave the snapshot unchanged.
            this.trimList.Clear();
            foreach (TrimRange tr in this.trimListBegin)
            {
                TrimRange newTrim = new TrimRange();
                newTrim.No = tr.No;
                newTrim.Start = tr.Start;
                newTrim.End = tr.End;
                newTrim.IsChange = tr.IsChange;
                newTrim.InitStart = tr.InitStart;
                newTrim.InitEnd = tr.InitEnd;
                this.trimList.Add(newTrim);
            }
        }

        /// <summary>
        /// モダン新データを情報を格納する
        /// </summary>
        /// <param name="tl"></param>
        private void TrimListOverWriteFromNewTrim(List<TrimRange> tl)
        {
            // Overwrites tl with copies of the live ranges and clears IsChange on both sides,
            // making the current state the new reference. ViewerTrimAvsSave uses it for both the
            // backup and begin lists.
            tl.Clear();
            foreach (TrimRange tr in this.trimList)
            {
                TrimRange newTrim = new TrimRange();
                newTrim.No = tr.No;
                newTrim.Start = tr.Start;
                newTrim.End = tr.End;
                newTrim.IsChange = false;
                newTrim.InitStart = tr.InitStart;
                newTrim.InitEnd = tr.InitEnd;
                tr.IsChange = false;
                tl.Add(newTrim);
            }
        }

        /// <summary>
        /// 最初データをモダン新データで書換える
        /// </summary>
        public void TrimBeginOverWriteFromNewTrim()
        {
            // Makes the current live ranges the snapshot that Window_Closing compares against.
            this.TrimListOverWriteFromNewTrim(this.trimListBegin);
        }

        /// <summary>
        /// モダン新データとバックアップデータの比較。不一致があればセーブフラグをたてる。
        /// </summary>
        /// <returns></returns>
        private bool IsTrimChangeUpdate()
        {
            // Reports a change when the list length differs from trimListBackup, or when any live
            // trim's Start or End differs from its own InitStart/InitEnd. The backup items' values
            // themselves are not compared. It also rewrites IsChange on every live item. For
            // example, a trim added by TrimInsert has InitStart -1, so it counts as changed until
            // a save copies Start into InitStart.
            bool isSaveFlag = false;
            if (this.trimList.Count != this.trimListBackup.Count)
            {
                isSaveFlag = true;
            }
            foreach (TrimRange tr in this.trimList)
            {
                bool isChange = false;
                if (tr.Start != tr.InitStart) isChange = true;
                if (tr.End != tr.InitEnd) isChange = true;
                if (isChange)
                {
                    isSaveFlag = true;
                    tr.IsChange = true;
                }
                else
                {
                    tr.IsChange = false;
                }
            }
            return isSaveFlag;
        }
        /// <summary>
        /// ビューワの最初データ比較不一致があればセーブフラグをたてる。
        /// 変更対象データを更新する
        /// </summary>
        /// <returns></returns>
        private bool IsTrimChangeFromViewerBegin()
        {
            // Compares live and snapshot ranges position by position on Start and End, ignoring
            // IsChange and No. The comparison is only meaningful when both lists are in the same
            // order, which renumbering by Start provides.
            if (this.trimList.Count != this.trimListBegin.Count)
            {
                return true;
            }
            for (int i = 0; i < this.trimList.Count; i++)
            {
                if (i >= this.trimListBegin.Count)
                {
                    return true;
                }
                if (this.trimList[i].Start != this.trimListBegin[i].Start)
                {
                    return true;
                }
                if (this.trimList[i].End != this.trimListBegin[i].End)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// モダンデータとの比較
        /// </summary>
        /// <param name="changeTrim"></param>
        /// <returns></returns>
        private bool IsTrimMatch(TrimRange changeTrim)
        {
            // Recomputes IsChange for one trim from its Init values and returns it. A trim with No
            // below 1 is left untouched and reports false.
            bool isChange = false;
            int idx = changeTrim.No - 1;
            if (idx >= 0)
            {
                if (changeTrim.Start != changeTrim.InitStart) isChange = true;
                if (changeTrim.End != changeTrim.InitEnd) isChange = true;
                changeTrim.IsChange = isChange;
            }
            return isChange;
        }

        /// <summary>
        /// CM analysis entries, each a frame No with a text, shown in CmInfoListBox.
        /// SetCmInfoSelectNum, SetNextCmInfo and SetPrevCmInfo scan it assuming No rises with the
        /// index.
        /// </summary>
        private ObservableCollection<CmInfo> cmInfoList = new ObservableCollection<CmInfo>();
        public void CmInfoAdd(int no, String mess)
        {
            CmInfo cmInfo = new CmInfo();
            cmInfo.No = no;
            cmInfo.InfoString = mess;
            this.cmInfoList.Add(cmInfo);
        }

        /// <summary>
        /// True only for a non-null capture that reports itself open.
        /// </summary>
        private bool IsvCapActive(VideoCapture vCapture)
        {
            if (vCapture != null)
            {
                if (vCapture.IsOpened()) return true;
            }
            return false;
        }

        /// <summary>
        /// Runs once. It opens TSFileName, derives the usable frame count, configures the slider
        /// and panel sizes, and then draws the selected trim's start. It indexes trimList[0], so at
        /// least one trim must exist before the window loads.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.IsInitFlag)
            {
                this.TrimListBox.SelectedIndex = 0;
                this.vCapture = new VideoCapture(this.TSFileName);
                // On failure IsInitFlag stays true, so the rest of setup is skipped and
                // UpdateThumb keeps returning early.
                if (!this.vCapture.IsOpened())
                {
                    this.WriteFrameInfo("動画情報の取得に失敗しました", Brushes.Red);
                    return;
                }
                this._mov_fps = this.vCapture.Fps;
                // Example: FrameCount 10000 with MovieEnd_SafeMargin 5 gives 9994 as the last
                // usable index. _totalFramCalc clamps every seek, and _jumpFramEnd starts at the
                // same value but drops when a read fails.
                this._totalFramDisp = this.vCapture.FrameCount - 1 - this.MovieEnd_SafeMargin;
                this._totalFramCalc = this._totalFramDisp;
                this._jumpFramEnd = this._totalFramDisp;
                this.trimSlider.Minimum = 0;
                this.trimSlider.Maximum = this._totalFramCalc;
                this.trimSlider.SmallChange = 1;
                // The slider's own large step is one second of frames.
                this.trimSlider.LargeChange = this._mov_fps;
                // The cache and the strip image are created here, and Window_Closing disposes
                // their Mats.
                this.tbuff = new List<ThumbBuffer>();
                this.oldScrollImage = new Mat();
                this.SetTrimTickFrequency();
                // Shows trim 1's range as the slider selection.
                this.TrimChangeSliderRangeUpdate(this.trimList[0]);

                this.MovieInfo.Text = "Movie Time " + this.GetFrameToTimeSpanString(this._totalFramDisp, this._mov_fps) + " / " + this._totalFramDisp.ToString("#,0");
                this.TrimInfoUpdate();

                this.DefFocus();
                this._sliderValueChangedByProgram = false;

                // Example: ThumbWidth 176 and ThumbHeight 99 give 178-pixel strip cells and a
                // panel 9 + 99 + 18 = 126 pixels high. The top band holds trim bars and the bottom
                // band holds labels.
                this.scroll_frame_image_width = this.ThumbWidth;
                this.scroll_frame_image_height = this.ThumbHeight;
                this.scroll_frame_disp_width = this.scroll_frame_image_width + 2;
                this.scroll_panel_height = this.scroll_frame_image_height + SCROLL_FRAME_IMAGE_TOP + SCROLL_FRAME_TIME_HEIGHT;
                // ScrollDispSizeUpdate reaches UpdateThumb while IsInitFlag is still true, so only
                // the layout is set at this point. The thumbnails are drawn after the first
                // preview.
                this.ScrollDispSizeUpdate();
                this.NearPanelSizeUpdate();
                this.IsInitFlag = false;
                this.UpdatePreviewImageSizeFit();
                this.PreviewSizeUpdate();
                this.UpdateSliderImage();
                // PreviewTrimTopAsync is async void, so this handler returns before the first
                // frame appears. That call ends by running UpdateThumb, which draws the strip.
                this.PreviewTrimTopAsync();///初期位置描画
            }
        }
        /// <summary>
        /// Totals inclusive lengths, so [100,199] counts as 100 frames. It is skipped during key
        /// processing and closing. SelectedIndex is used here without clamping, so it must be a
        /// valid index.
        /// </summary>
        private void TrimInfoUpdate()
        {
            if (this.IsKeyProc || this.IsCloseFlag) return;
            int num = 0;
            foreach (TrimRange tr in this.trimList)
            {
                num += (tr.End) - (tr.Start) + 1;
            }
            this.TrimInfo.Text = "Total Trim " + this.GetFrameToTimeSpanString(num,this._mov_fps) + " / " + num.ToString("#,0");
            TrimRange trim = this.trimList[this.TrimListBox.SelectedIndex];
            num = trim.End - trim.Start + 1;
            this.SelectTrim.Text = "SelectTrim " + this.GetFrameToTimeSpanString(num, this._mov_fps) + " / " + num.ToString("#,0");
        }

        /// <summary>
        /// Stops playback and works out whether the trims changed. It may then ask the user, and
        /// afterwards records the position and frees the capture and cached images.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            this.IsCloseFlag = true;
            if (this.IsMoviePlay)
            {
                this.PreviewPlayStop();
            }

            this.IsTrimChangeFromLastSave = this.IsTrimChangeUpdate();

            this.IsTrimChangeFromBegin = this.IsTrimChangeFromViewerBegin();

            // When the live ranges differ from the snapshot, it asks if no save has happened, or
            // if one has and the ranges also differ from their saved values. When they match the
            // snapshot, it asks only if a save has happened and the ranges differ from their saved
            // values.
            if (!this.IsCloseMessageBoxSkip)
            {
                MessageBoxResult resClose;
                bool fCloseMessage = false;
                String messCloseMBox = "変更をメイン画面に反映させますか？\r\n(生成/保存状態に戻った場合も確認がでます)";
                if (this.IsTrimChangeFromBegin)
                {
                    if (this.IsAvsSaveFromBeginFlag)
                    {
                        if (this.IsTrimChangeFromLastSave)
                        {
                            messCloseMBox = "保存後の" + messCloseMBox +
                                                        "\r\n※「いいえ」を選んだ場合、保存時のデータを表示";
                            fCloseMessage = true;
                        }
                    }
                    else
                    {
                        fCloseMessage = true;
                    }
                }
                else
                {
                    if (this.IsTrimChangeFromLastSave)
                    {
                        if (this.IsAvsSaveFromBeginFlag)
                        {
                            fCloseMessage = true;
                        }
                    }
                }
                if (fCloseMessage)
                {
                    if (this.IsBeep)
                    {
                        resClose = System.Windows.MessageBox.Show(messCloseMBox, "Trimのデータが変更されています", MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
                    }
                    else
                    {
                        resClose = System.Windows.MessageBox.Show(messCloseMBox, "Trimのデータが変更されています", MessageBoxButton.YesNoCancel);
                    }
                    // No sets IsViewerNewDataUpdateCancel and closing continues. Cancel restores
                    // IsCloseFlag and keeps the window open before anything is disposed. Yes
                    // simply closes.
                    if (resClose == MessageBoxResult.No)
                    {
                        this.IsViewerNewDataUpdateCancel = true;
                    }
                    else if (resClose == MessageBoxResult.Cancel)
                    {
                        this.IsCloseFlag = false;
                        e.Cancel = true;
                        return;
                    }
                }
            }

            if (WindowState != WindowState.Minimized)
            {
                OldPosY = Top;
                OldPosX = Left;
            }

            if(this.IsMoviePlay)
            {
                this.PreviewPlayStop();
            }

            // Disposal comes after the dialog, so a cancelled close leaves the capture and the
            // cache usable.
            // The lock waits for a frame read that is still running on a worker task.
            lock (this.vCapture) this.vCapture.Dispose();
            foreach(ThumbBuffer tbf in this.tbuff)
            {
                if(tbf.OrgImg != null) tbf.OrgImg.Dispose();
                if (tbf.ThumbImg != null) tbf.ThumbImg.Dispose();
            }
            this.tbuff.Clear();
            if (this.oldScrollImage != null) this.oldScrollImage.Dispose();
        }

        private void Window_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (WindowState != WindowState.Maximized)
            {
                OldPosY = Top;
                OldPosX = Left;
            }
        }

        /// <summary>
        /// Builds the saved text from the trims in list order, each written as Trim(Start,End),
        /// joined by " ++ " and ending in CRLF. Example: [0,99] and [200,299] give "Trim(0,99) ++
        /// Trim(200,299)" followed by CRLF; an empty list gives only CRLF.
        /// </summary>
        private string MakeTrimAvs()
        {
            string s = "";
            foreach (TrimRange tr in this.trimList)
            {
                if (s != "") s += " ++ ";
                s += "Trim(" + tr.Start.ToString() + "," + tr.End.ToString() + ")";
            }
            s += "\r\n";
            return s;
        }

        /// <summary>
        /// Writes MakeTrimAvs to AvsFileName. Any existing file is kept as name + ".bak", and an
        /// older .bak is deleted first. On success, both reference lists and the save flags are
        /// updated, and each live trim's Init values are set to its current range.
        /// </summary>
        private void ViewerTrimAvsSave()
        {
            if (this.AvsFileName.Length <= 0)
            {
                this.WriteFrameInfo("[avs] path not found", Brushes.Red);
                this.SoundPlayAsync();
                return;
            }
            try
            {
                String saveMessage = "";
                // A missing target folder stops the save before any file is touched; the doubled
                // sound marks this case.
                if (!Directory.Exists(Path.GetDirectoryName(this.AvsFileName)))
                {
                    this.WriteFrameInfo("[avs] directory not found", Brushes.Red);
                    this.SoundPlayAsync();
                    this.SoundPlayAsync();
                    return;
                }
                this.SoundPlayAsync();
                if (File.Exists(this.AvsFileName))
                {
                    // From here on, saveMessage holds the .bak path. A non-empty value later
                    // selects the status text that mentions the backup.
                    saveMessage = this.AvsFileName + ".bak";
                    if (File.Exists(saveMessage))
                    {
                        File.Delete(saveMessage);
                    }
                    File.Move(this.AvsFileName, saveMessage);
                }
                string saveCode = "Shift_JIS";
                if (this.UseAvsUTF8)
                {
                    saveCode = "utf-8";
                }
                //avsファイルの保存
                try
                {
                    // Shift_JIS comes from the code-pages provider, which .NET Core and later need
                    // registered before GetEncoding can return it.
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(this.AvsFileName, false, System.Text.Encoding.GetEncoding(saveCode)))
                    {
                        writer.Write(this.MakeTrimAvs());
                        writer.Close();
                        // The lists and flags are refreshed only after the writer has been closed.
                        // If writing throws, the catch below returns with the old lists and flags,
                        // but by then the earlier file has already been moved to .bak.
                        this.TrimListOverWriteFromNewTrim(this.trimListBackup);
                        this.TrimListOverWriteFromNewTrim(this.trimListBegin);
                        this.IsAvsSaveFlag = true;
                        this.IsAvsSaveFromBeginFlag = true;
                    }
                }
                catch 
                {
                    this.WriteFrameInfo("[avs] save: 保存に失敗しました", Brushes.Red);
                    this.SoundPlayAsyncAsterisk();
                    return;
                }


                if (saveMessage != "")
                {
                    this.WriteFrameInfo("[avs] save: 旧ファイルは.bakに", Brushes.Black);
                }
                else
                {
                    this.WriteFrameInfo("[avs] save", Brushes.Black);
                }
                // Resetting the Init values makes IsTrimChangeUpdate report no change until the
                // next edit. Status is cleared on each trim as well.
                foreach (TrimRange tr in this.trimList)
                {
                    tr.IsChange = false;
                    tr.InitStart = tr.Start;
                    tr.InitEnd = tr.End;
                    tr.Status = "";
                }
                this.SoundPlayAsync();
            }
            catch
            {
                this.WriteFrameInfo("[avs] save error: ", Brushes.Red);
                this.SoundPlayAsync();
            }
        }

        /// <summary>
        /// Target preview size in pixels, which is also the size frames are resized to before
        /// display. PreviewSizeUpdate or the fit calculation sets it.
        /// </summary>
        Int32 ImageWidth;
        Int32 ImageHeight;
        /// <summary>
        /// Centres a fixed-size preview horizontally on the strip centre and vertically in the free
        /// area. If the size does not fit, it switches to the fit calculation instead.
        /// </summary>
        private void UpdatePreviewImageSizeCenter()
        {
            int w = (int)this.PreviewGrid.ActualWidth - 4;
            int h = (int)PreviewAreaSizeUpdate();

            if (h <= 0) return;
            if (ImageHeight > h || ImageWidth > w)
            {
                this.WriteFrameInfo("FrameInfo: Auto(縮小します)", Brushes.Black);
                this.UpdatePreviewImageSizeFit();
                return;
            }
            this.PreviewImage.Width = ImageWidth;
            this.PreviewImage.Height = ImageHeight;
            this.scrollCenterPos = this.GetThumbCenter();
            double x = scrollCenterPos - (ImageWidth / 2)+1;
            Canvas.SetLeft(this.PreviewImage, x);
            double y = ((h - ImageHeight) / 2);
            Canvas.SetTop(this.PreviewImage, y);
        }
        /// <summary>
        /// Finds the largest 16:9 size that fits, with both sides rounded down to multiples of 4.
        /// Example: a 1000x508 grid with the panel hidden gives w 996 and h 500. Then w/16 = 62 and
        /// h/9 = 55, so 55 units are used: 880x495, rounded down to 880x492.
        /// </summary>
        private void UpdatePreviewImageSizeFit()
        {
            int w = (int)this.PreviewGrid.ActualWidth - 4;
            w &= ~3;
            int h = (int)this.PreviewAreaSizeUpdate();

            if (h <= 0) return;

            int w16 = w / 16;
            int h9 = h / 9;
            if (w16 < h9)
            {
                this.ImageHeight = (w16) * 9;
                this.ImageWidth = (w16) * 16;
            }
            else
            {
                this.ImageHeight = (h9) * 9;
                this.ImageWidth = (h9) * 16;
            }
            
            if (this.ImageWidth < 0) ImageWidth = 0;
            if (this.ImageHeight < 0) ImageHeight = 0;
            this.ImageWidth &= ~3;
            this.ImageHeight &= ~3;

            this.PreviewImage.Width = ImageWidth;
            this.PreviewImage.Height = ImageHeight;
            this.scrollCenterPos = this.GetThumbCenter();
            double x = scrollCenterPos - (ImageWidth / 2);
            Canvas.SetLeft(this.PreviewImage, x);
            double y = ((h - ImageHeight) / 2);
            Canvas.SetTop(this.PreviewImage, y);
        }
        /// <summary>
        /// Fixed modes set ImageWidth/Height and then centre via UpdatePreviewImageSizeCenter. Mode
        /// 5 and unknown values fit the grid and return.
        /// </summary>
        private void PreviewSizeUpdate()
        {
            switch (this.PreviewSizeMode)
            {
                case 0:
                    this.ImageHeight = 180;
                    this.ImageWidth = 320;
                    this.WriteFrameInfo("PreviewSizeMode [" + this.PreviewSizeMode.ToString() + "]: 320x180px", Brushes.Black);
                    break;
                case 1:
                    this.ImageHeight = 360;
                    this.ImageWidth = 640;
                    this.WriteFrameInfo("PreviewSizeMode [" + this.PreviewSizeMode.ToString() + "]: 640x360px", Brushes.Black);
                    break;
                case 2:
                    this.ImageHeight = 540;
                    this.ImageWidth = 960;
                    this.WriteFrameInfo("PreviewSizeMode [" + this.PreviewSizeMode.ToString() + "]: 960x540px", Brushes.Black);
                    break;
                case 3:
                    this.ImageHeight = 720;
                    this.ImageWidth = 1280;
                    this.WriteFrameInfo("PreviewSizeMode [" + this.PreviewSizeMode.ToString() + "]: 1280x720px", Brushes.Black);
                    break;
                case 4:
                    this.ImageHeight = 1080;
                    this.ImageWidth = 1920;
                    this.WriteFrameInfo("PreviewSizeMode [" + this.PreviewSizeMode.ToString() + "]: 1920x1080px", Brushes.Black);
                    break;
                case 5: //fit
                default:
                    this.UpdatePreviewImageSizeFit();
                    this.WriteFrameInfo("PreviewSize: Fit: " + this.PreviewImage.Width.ToString(), Brushes.Black);
                    return;
            }
            UpdatePreviewImageSizeCenter();
        }
        /// <summary>
        /// Preview height left in the grid: an 8-pixel margin is taken off, and the neighbour
        /// panel's height is also subtracted in any mode other than 0 or 4.
        /// </summary>
        private double PreviewAreaSizeUpdate()
        {
            double h;
            if (this.NearPanelMode == 0 || this.NearPanelMode == 4)
            {
                h = this.PreviewGrid.ActualHeight - 8;
            }
            else
            {
                h = this.PreviewGrid.ActualHeight - this.NearPanelThumb.Height - 8;
            }
            return h;
        }
        /// <summary>
        /// Only shrinks CmInfoListBox to the free preview height; it never grows it back.
        /// </summary>
        private void CMInfoSizeUpdate()
        {
            double h = PreviewAreaSizeUpdate();
            if (this.CmInfoListBox.Height > h)
            {
                this.CmInfoListBox.Height = h;
            }
        }

        /// <summary>
        /// Shows or hides the thumbnail strip and sizes the grid row to strip plus slider. Showing
        /// forces a rebuild and a recentring before UpdateThumb runs. Hiding leaves only the
        /// slider's height.
        /// </summary>
        private void ScrollDispSizeUpdate()
        {
            if (this.IsScrollDisp)
            {
                this.ThumbCanvas.Visibility = Visibility.Visible;
                this.ThumbScrollImage.Visibility = Visibility.Visible;
                this.ThumbNowPositionRect.Visibility = Visibility.Visible;
                this.SliderCanvas.Height = SLIDER_HEIGHT;
                this.sliderImage.Height = SLIDER_HEIGHT;
                this.ThumbScrollImage.Height = this.scroll_panel_height;
                this.ThumbNowPositionRect.Height = this.ThumbHeight;
                this.ThumbCanvas.Height = this.scroll_panel_height + 2;
                this.ScrollGrid.Height = this.ThumbCanvas.Height + this.SliderCanvas.Height;
                this.ThumbGrid.Height = new GridLength(this.ScrollGrid.Height);
                this.IsScrollReset = true;
                this.scrollPanelSizeChange = true; //サムネ更新時サイズ設定
                this.UpdateThumb();
            }
            else
            {
                this.ThumbCanvas.Visibility = Visibility.Hidden;
                this.ThumbScrollImage.Visibility = Visibility.Hidden;
                this.ThumbNowPositionRect.Visibility = Visibility.Hidden;
                this.ThumbNowPositionRect.Height = 0;
                this.ThumbCanvas.Height = 0;
                this.ScrollGrid.Height = this.SliderCanvas.Height; //稼働サムネイル無し
                this.ThumbGrid.Height = new GridLength(this.ScrollGrid.Height);
            }
        }

        /// <summary>
        /// Recomputes the preview size and the CM list height on every grid resize.
        /// </summary>
        private void PreviewGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.PreviewSizeUpdate();
            this.CMInfoSizeUpdate();
        }

        /// <summary>
        /// Playback is stopped first. Then the strip is marked for rebuild and recentring, and the
        /// slider, its bar image and canvas take the grid width minus 4.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (WindowState != WindowState.Maximized)
            {
                OldWidth = this.ActualWidth;
                OldHeight = this.ActualHeight;
            }
            if(this.IsMoviePlay)
            {
                this.PreviewPlayStop();
            }
            this.IsScrollReset = true;
            this.scrollPanelSizeChange = true; //サムネ更新時サイズ設定
            this.sliderImage.Width = this.SliderCanvas.Width = this.trimSlider.Width = this.PreviewGrid.ActualWidth - 4;
            this.PreviewSizeUpdate();
            this.UpdateThumb();
            this.UpdateSliderImage();
            this.CMInfoSizeUpdate();
        }

        /// <summary>
        /// フレームから指定ビデオキャプチャからImageディスプレイ用MatBmpを作成
        /// </summary>
        /// <param name="adjustFrameNum"></param>
        /// <param name="vCap"></param>
        /// <param name="pw"></param>
        /// <param name="ph"></param>
        /// <param name="isBeep"></param>
        /// <returns></returns>
        private async Task<Mat> GetFrameToPreviewAsync(int adjustFrameNum, VideoCapture vCap, int pw, int ph, bool isBeep)
        {
            // Seeks by time, at frame * 1000 / fps milliseconds (frame 300 at 30 fps is 10000 ms),
            // reads one frame and returns it resized to pw x ph. It returns null after a failed
            // seek, an empty frame or a read error, and an empty Mat when the capture is not open.
            // The caller owns the result and disposes it.
            return await Task.Run(() =>
            {
                Mat buf = new Mat();
                // The lock keeps a second worker and Closing off the capture until this seek
                // and read are done, so each caller gets the frame it asked for.
                lock (vCap)
                {
                    if (IsvCapActive(vCap))
                    {
                        double framemsec = 1000 * adjustFrameNum / vCap.Fps;
                        try { vCap.Set(VideoCaptureProperties.PosMsec, framemsec); }
                        catch  { return null;}
                        try
                        {
                            Mat fb = vCap.RetrieveMat();
                            if (fb != null)
                            {
                                if (!fb.Empty())
                                {
                                    Mat dmat = new Mat();
                                    OpenCvSharp.Size szd = new OpenCvSharp.Size(pw, ph);
                                    Cv2.Resize(fb, dmat, szd, 0, 0, InterpolationFlags.Linear);
                                    buf = dmat;
                                }
                                else
                                {
                                    fb.Dispose();
                                    return null;
                                }
                                fb.Dispose();
                            }
                        }
                        catch 
                        {
                            String errMessage = "TSファイルの読み込み時にエラーが発生しました";
                            if (isBeep)
                            {
                                System.Windows.MessageBox.Show(errMessage, "TSアクセスエラー", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            else
                            {
                                System.Windows.MessageBox.Show(errMessage, "TSアクセスエラー", MessageBoxButton.OK);
                            }
                            return null;
                        }
                    }
                }
                return buf;
            });
        }

        /// <summary>
        /// Synchronous thumbnail fetch used by the strip. It waits a bounded time if another fetch
        /// is flagged, seeks by time like the preview path, resizes to pw x ph and copies the
        /// result into region rc of sc. It returns the resized Mat for the caller to cache or
        /// dispose, or null after an empty frame or error.
        /// </summary>
        private Mat GetFrameToThumb(int adjustFrameNum, VideoCapture vCap, int pw, int ph, OpenCvSharp.Rect rc, Mat sc, bool isBeep)
        {
            if (this.IsNowGetFrameThumb)
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();
                while (this.IsNowGetFrameThumb)
                {
                    if (sw.Elapsed.Seconds > 2) return null;
                }
                sw.Stop();
            }
            this.IsNowGetFrameThumb = true;
	        
                Mat buf = new Mat();
                if (IsvCapActive(vCap))
                {
                    try
                    {
                        double framemsec = 1000 * adjustFrameNum / vCap.Fps;
                        vCap.Set(VideoCaptureProperties.PosMsec, framemsec);
                        Mat fb = vCap.RetrieveMat();
                        if (fb != null)
                        {
                            if (!fb.Empty())
                            {
                                Mat dmat = new Mat();
                                OpenCvSharp.Size szd = new OpenCvSharp.Size(pw, ph);
                                Cv2.Resize(fb, dmat, szd, 0, 0, InterpolationFlags.Linear);
                                buf = dmat;
                            }
                            else
                            {
                                fb.Dispose();
                                buf.Dispose();
                                this.IsNowGetFrameThumb = false;
                                return null;
                            }
                            fb.Dispose();
                        }
                    }
                    catch 
                    {
                        String errMessage = "TSファイルの読み込み時にエラーが発生しました";
                        if (isBeep)
                        {
                            System.Windows.MessageBox.Show(errMessage, "TSアクセスエラー", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            System.Windows.MessageBox.Show(errMessage, "TSアクセスエラー", MessageBoxButton.OK);
                        }
                        if(buf != null) buf.Dispose();
                        this.IsNowGetFrameThumb = false;
                        return null;
                    }
                }
                // Copies the thumbnail into its cell of the strip image.
                sc[rc] = buf;
            this.IsNowGetFrameThumb = false;
            return buf;
        }

        /// <summary>
        /// One cache entry, holding a frame index, its formatted time and a thumbnail at strip
        /// size. No add in this window ever sets OrgImg, and ThumbImg can be null when a strip
        /// fetch failed.
        /// </summary>
        private class ThumbBuffer
        {
            public int FrameNo { get; set; }
            public String TimeString { get; set; }
            public Mat? OrgImg { get; set; }
            public Mat? ThumbImg { get; set; }
        }
        /// <summary>
        /// FIFO cache: new entries go to the end and eviction removes index 0, the oldest one.
        /// </summary>
        private List<ThumbBuffer> tbuff = new List<ThumbBuffer>();
        /// <summary>
        /// True when the latest preview draw moved forward; it is passed to the cache methods with
        /// each entry.
        /// </summary>
        private bool IsTBufferForward = true;
        /// <summary>
        /// Linear search by frame index; returns null when the frame is absent or the list is
        /// empty.
        /// </summary>
        private ThumbBuffer? TBufferCheck(int fno, List<ThumbBuffer> ltb)
        {
            if (ltb.Count <= 0) return null;
            return ltb.Find(x => x.FrameNo == fno);
        }
        /// <summary>
        /// Frees the oldest entry's Mats before removing it, so evicted images release their native
        /// memory at once.
        /// </summary>
        private void TBufferRemoveOne(List<ThumbBuffer> ltb, bool IsTBufferForward)
        {
            ThumbBuffer tbuff = ltb[0];
            
            if (tbuff.OrgImg != null) tbuff.OrgImg.Dispose();
            if (tbuff.ThumbImg != null) tbuff.ThumbImg.Dispose();
            ltb.RemoveAt(0);
        }
        /// <summary>
        /// Adds a strip-sized copy of a drawn frame, so the caller can still dispose its own Mat.
        /// It skips null or empty frames, a zero limit and frames already cached, and evicts the
        /// oldest entry when full. When the panel is hidden (modes 0 and 4), only frames on the
        /// strip step are kept; with step 30, frame 90 is kept but 91 is not.
        /// </summary>
        private void TBufferPreviewAdd(int dispFrameNo, Mat orgMat, List<ThumbBuffer> ltb, bool IsTBufferForward, double _fps, uint buff_max, int thumb_w, int thumb_h)
        {
            if (orgMat == null) return;
            if (orgMat.Empty()) return;
            if (buff_max ==0) return;
            if (this.NearPanelMode == 0 || this.NearPanelMode == 4)
            {
                if (dispFrameNo % this.scroll_skip_frame != 0) return;
            }

            int ecod = ltb.FindIndex(x => x.FrameNo == dispFrameNo);
            if (ecod >= 0) return;

            if (ltb.Count >= buff_max)
            {
                TBufferRemoveOne(ltb, IsTBufferForward);
            }
            
            String timeStrings = this.GetFrameToTimeSpanString(dispFrameNo,_fps);

            ThumbBuffer tbuffer = new ThumbBuffer();
            tbuffer.FrameNo = dispFrameNo;
            tbuffer.TimeString = timeStrings;
            tbuffer.OrgImg = null;
            tbuffer.ThumbImg = null;

            OpenCvSharp.Size szd = new OpenCvSharp.Size(thumb_w, thumb_h);
            Mat dmat = new Mat();
            Cv2.Resize(orgMat, dmat, szd, 0, 0, InterpolationFlags.Linear);
            tbuffer.ThumbImg = dmat;
            ltb.Add(tbuffer);
        }
        /// <summary>
        /// Stores thumbMat itself rather than a copy, so the cache owns it and disposes it on
        /// eviction. A null thumbMat gives an entry that readers skip. Eviction needs a non-empty
        /// cache at its limit. No duplicate check is made here, so callers look up the cache first.
        /// </summary>
        private ThumbBuffer TBufferThumbAdd(int dispFrameNo, Mat thumbMat, List<ThumbBuffer> ltb, bool IsTBufferForward, double _fps, uint buff_max)
        {
            if (ltb.Count > 0 && ltb.Count >= buff_max)
            {
                TBufferRemoveOne(ltb, IsTBufferForward);
            }
            String timeStrings = this.GetFrameToTimeSpanString(dispFrameNo, _fps);
            ThumbBuffer tbuffer = new ThumbBuffer();
            tbuffer.FrameNo = dispFrameNo;
            tbuffer.TimeString = timeStrings;
            tbuffer.OrgImg = null;
            tbuffer.ThumbImg =thumbMat;
            ltb.Add(tbuffer);
            return tbuffer;
        }

        /// <summary>
        /// Central single-frame draw. It clamps the frame and skips a repeat of the shown frame
        /// unless ForceSameDispNoPreviewUpdate is set, clearing that flag on every call that gets
        /// past the closing check. It then fetches on a worker, shows the image, caches a thumbnail
        /// and runs a deferred still save. Finally it either replays a parked request or refreshes
        /// thumbnails. It returns true only when a non-empty frame was shown.
        /// </summary>
        private async Task<bool> DrawPreviewAsync(int dispFrameNo)
        {
            dispFrameNo = this.ConvertRangeInt(dispFrameNo, 0, this._totalFramCalc); //念のため範囲内を適応しておく
            if (this.IsCloseFlag) return false;
            //ループ対策
            if (!this.ForceSameDispNoPreviewUpdate)
            {
                if (this.NowDispPreviewFrameNum == dispFrameNo) return false;
            }
            this.ForceSameDispNoPreviewUpdate = false;
            //描画処理待ち
            if (this.NowSetPreviewDraw | this.IsScrollUpdateNowFlag | this.IsNowGetFrameThumb)
            {
                // Busy means a fetch, strip build or thumbnail decode is running. The frame is
                // then parked as the single pending request, replacing any earlier one. During a
                // replay (IsPreviewFollow) it is dropped instead. Example: draw 100 is awaiting
                // its read when a key asks for 130. Frame 130 is parked, 100's image is not shown,
                // and 130 is drawn next.
                if (this.IsPreviewFollow) return false;
                this.IsPreviewWaitFlag = true;
                this.SetPreviewWaitFrameNo = dispFrameNo;
                return false;
            }
            
            //時間外ならリターン
            if (!this.IsRange(dispFrameNo, 0.0, this._totalFramCalc)) return false;
            this.NowSetPreviewDraw = true;
            // Direction is taken from the previously shown frame before NowDispPreviewFrameNum
            // changes.
            this.IsTBufferForward = this.NowDispPreviewFrameNum < dispFrameNo;
            bool isFrameGet = false;
            try
            {
                // The using block disposes the fetched Mat once it has been shown and cached.
                using (Mat framebuf = await this.GetFrameToPreviewAsync(dispFrameNo, this.vCapture, this.ImageWidth, this.ImageHeight, this.IsBeep))
                {
                    if (framebuf == null)
                    {
                        this.WriteFrameInfo("フレームの取得に失敗しました: " + dispFrameNo.ToString(), Brushes.Red);
                        // A failed read lowers _jumpFramEnd to the frame before it, so Ctrl+End
                        // later lands before unreadable frames. Example: a failure at 5000 sets it
                        // to 4999 unless it is already lower.
                        if (this._jumpFramEnd > dispFrameNo-1)
                        {
                            this._jumpFramEnd = dispFrameNo-1;
                        }
                    }
                    else
                    {
                        if (this.IsCloseFlag)
                        {
                            framebuf.Dispose();
                            this.NowSetPreviewDraw = false;
                            return false;
                        }
                        // If a newer request was parked during the await, this frame is not
                        // displayed and the slider stays where it is, but the frame is still
                        // cached below.
                        if (!this.IsPreviewWaitFlag)
                        {
                            if (!framebuf.Empty())
                            {
                                this.NowDispPreviewFrameNum = dispFrameNo;
                                isFrameGet = true;
                                //Display
                                using var bitSrc = framebuf.ToBitmap();
                                // GetHbitmap creates a GDI handle that the caller must free. The
                                // BitmapSource keeps its own copy of the pixels, so DeleteObject
                                // in the finally block releases the handle even if conversion
                                // throws.
                                IntPtr intPtr = bitSrc.GetHbitmap();
                                try
                                {
                                    this.PreviewImage.Source = Imaging.CreateBitmapSourceFromHBitmap(
                                                                intPtr,
                                                                IntPtr.Zero,
                                                                Int32Rect.Empty,
                                                                BitmapSizeOptions.FromEmptyOptions());
                                }
                                finally
                                {
                                    DeleteObject(intPtr);
                                }
                            }
                            else
                            {
                                this.WriteFrameInfo("フレームが取得できませんでした: " + dispFrameNo.ToString(), Brushes.Red);
                                if (this._jumpFramEnd > dispFrameNo - 1)
                                {
                                    this._jumpFramEnd = dispFrameNo - 1;
                                }
                                // An empty frame shows a black image of the target size in place
                                // of the previous frame.
                                WriteableBitmap wb = new WriteableBitmap(this.ImageWidth, this.ImageHeight, 96, 96, PixelFormats.Bgr24, null);
                                this.PreviewImage.Source = wb;
                            }
                            // Colour updates are skipped while IsKeyProc is set; key paths that
                            // set it repaint colours after their batch of changes.
                            if (!this.IsKeyProc)
                            {
                                this.PreviewTrimColorUpdate(this.trimList, this.trimList[this.TrimListBox.SelectedIndex], this.NowDispPreviewFrameNum, this.SliderFrameCount, this.SliderFrameToTime, this.PreviewGrid);
                            }
                            this.UpdateSliderFrame(dispFrameNo);
                        }

                        if (!framebuf.Empty())
                        {
                            if (this.ThumbBufferMax != 0)
                            {
                                this.TBufferPreviewAdd(dispFrameNo, framebuf, this.tbuff, this.IsTBufferForward, this._mov_fps, this.ThumbBufferMax, this.scroll_frame_image_width, this.scroll_frame_image_height);
                            }
                        }
                    }
                }
            }
            catch
            {
                this.WriteFrameInfo("フレーム取得中にエラーが発生しました: " + dispFrameNo.ToString(), Brushes.Red);
            }

            //静止画保存のみ待ち
            if (this.IsWaitImgSave)
            {
                // The deferred still save runs after the draw and uses NowDispPreviewFrameNum as
                // this call left it.
                this.ImgSaveProc(this.WaitImgSave_ext, this.WaitImgSave_change, this.WaitImgSave_fhd);
                this.IsWaitImgSave = false;
            }

            // The busy flag is cleared before the replay; otherwise the recursive call would see
            // itself as busy and park its own frame again.
            this.NowSetPreviewDraw = false;
            if (this.IsPreviewWaitFlag)
            {
                this.IsPreviewWaitFlag = false;
                this.IsPreviewFollow = true;
                await this.DrawPreviewAsync(this.SetPreviewWaitFrameNo);
                this.IsPreviewFollow = false;
            }
            else
            {
                // Thumbnails refresh only when no request is pending, so a burst of moves rebuilds
                // the strip once at the end.
                this.UpdateThumb();
                this.IsPreviewWaitFlag = false;
                this.IsPreviewFollow = false;
            }
            return isFrameGet;
        }

        /// <summary>
        /// Formats a frame index as m:ss.fff, or as h:mm:ss.fff past one hour, treating an fps of 0
        /// or less as 29. Example: frame 1800 at 29.97 fps is 60.06 s, shown as 1:00.060.
        /// </summary>
        private string GetFrameToTimeSpanString(int frameNum, double fps)
        {
            if (fps <= 0) fps = 29;
            double sec = ((double)frameNum / fps);
            double msec = ((double)frameNum * 1000 / fps)%1000;
            TimeSpan ts = new TimeSpan(0, 0, 0, (int)sec, (int)msec);
            TimeSpan tshour = new TimeSpan(0, 1, 0, 0, 0);
            if (ts > tshour)
            {
                return ts.ToString(@"h\:mm\:ss\.fff");
            }
            return ts.ToString(@"m\:ss\.fff"); 
        }

        /// <summary>
        /// Fires every 500 ms during playback and moves the slider and time text to the shown
        /// frame.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer();
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // The flag is set first, so the ValueChanged handler treats the move as programmatic
            // and does not seek.
            this._sliderValueChangedByProgram = true;
            this.UpdateSliderFrame(this.NowDispPreviewFrameNum);
            this.SliderFrameToTime.Text = GetFrameToTimeSpanString(this.NowDispPreviewFrameNum,this._mov_fps);
        }

        /// <summary>
        /// Stops the slider timer, drops any parked request and restores the buttons that
        /// PreviewStartPauseThumb disabled. It then clears IsMoviePlay, which ends
        /// PreviewPlayAsync's loop at its next check.
        /// </summary>
        private void PreviewPlayStop()
        {
            this._timer.Stop();
            this.IsPreviewWaitFlag = false;
            this.TopButton.IsEnabled = true;
            this.EndButton.IsEnabled = true;
            this.TrimTopButton.IsEnabled = true;
            this.TrimEndButton.IsEnabled = true;
            this.ImgButton.IsEnabled = true;
            this.AddButton.IsEnabled = true;
            this.DellButoon.IsEnabled = true;
            this.PlayButton.Content = "▶";
            this.PlayButton.Foreground = new SolidColorBrush(Colors.Black);
            Task.Delay(100);
            this.IsMoviePlay = false;
        }

        /// <summary>
        /// Key map used during playback. Moves are not drawn here; the target frame goes to the
        /// play loop through MoviePlaySetNextPosSliderMove, and only when the key changed it.
        /// Example: PageUp with PageUpNum 300 and a Right Ctrl multiplier of 10, from frame 1000,
        /// targets 4000. This map has no trim edits or image saves.
        /// </summary>
        private bool KeyEventProcPlay(System.Windows.Input.KeyEventArgs e)
        {
            bool ctrlRKey = (Keyboard.GetKeyStates(Key.RightCtrl) & KeyStates.Down) == KeyStates.Down;
            bool ctrlLKey = (Keyboard.GetKeyStates(Key.LeftCtrl) & KeyStates.Down) == KeyStates.Down;
            if (this.IsCtrlReverse)
            {
                bool wk = ctrlRKey;
                ctrlRKey = ctrlLKey;
                ctrlLKey = wk;
            }

            int nextFramePos = this.NowDispPreviewFrameNum ;
            
            switch (e.Key)
            {
                case System.Windows.Input.Key.A:
                    this.WriteFrameInfo("連続再生中はavs保存はできません", Brushes.Green);
                    this.SoundPlayAsync();
                    break;
                case Key.D:
                    this.DebugInfoChange();
                    break;
                case Key.I:
                    this.CmInfoChange();
                    break;
                case Key.Up:
                    nextFramePos = this.NowDispPreviewFrameNum + this.ArrowKeyUNum;
                    break;
                case Key.Down:
                    nextFramePos = this.NowDispPreviewFrameNum + this.ArrowKeyDNum;
                    break;
                case Key.Home:
                    nextFramePos = this.GetNowTrimRange(this.trimList, this.TrimListBox).Start;
                    break;
                case Key.End:
                    nextFramePos = this.GetNowTrimRange(this.trimList, this.TrimListBox).End;
                    break;
                case System.Windows.Input.Key.PageUp:
                    {
                        nextFramePos = this.PageUpNum;
                        if (ctrlRKey)
                        {
                            nextFramePos *= this.CtrlRKeyMagnification;
                        }
                        if (ctrlLKey)
                        {
                            nextFramePos *= this.CtrlLKeyMagnification;
                        }
                        nextFramePos += this.NowDispPreviewFrameNum;
                    }
                    break;
                case System.Windows.Input.Key.PageDown:
                    {
                        nextFramePos = this.PageDownNum;
                        if (ctrlRKey)
                        {
                            nextFramePos *= this.CtrlRKeyMagnification;
                        }
                        if (ctrlLKey)
                        {
                            nextFramePos *= this.CtrlLKeyMagnification;
                        }
                        nextFramePos += this.NowDispPreviewFrameNum;
                    }
                    break;
                case System.Windows.Input.Key.Enter:
                case System.Windows.Input.Key.Space:
                    this.PreviewStartPauseThumb();
                    break;
                case System.Windows.Input.Key.Escape:
                    if (this.IsMoviePlay) this.PreviewPlayStop();
                    this.Close();
                    break;
                default:
                    break;
            }
            if (nextFramePos != this.NowDispPreviewFrameNum)
            {
                this.MoviePlaySetNextPosSliderMove(nextFramePos);
            }
            return true;
        }

        /// <summary>
        /// Playback read. It seeks by milliseconds under the capture lock and returns a frame
        /// resized to the preview size. It returns null when closing, when the capture is already
        /// disposed, or after an empty read.
        /// </summary>
        private async Task<Mat> GetPlayPosFreeAsync(double dispFrameMsec)
        {
            if (this.IsCloseFlag) return null;
            return await Task.Run(() =>
            {
                OpenCvSharp.Size dispSiz = new OpenCvSharp.Size(this.ImageWidth, this.ImageHeight);
                Mat framebuf;
                lock (this.vCapture)
                {
                    // Closing may have disposed the capture before this task started.
                    if (this.vCapture.IsDisposed) return null;
                    this.vCapture.Set(VideoCaptureProperties.PosMsec, dispFrameMsec);
                    framebuf = this.vCapture.RetrieveMat();
                }
                if (framebuf != null)
                {
                    if (!framebuf.Empty())
                    {
                        Mat dmat = new Mat();
                        Cv2.Resize(framebuf, dmat, dispSiz, 0, 0, InterpolationFlags.Linear);
                        framebuf.Dispose();
                        return dmat;
                    }
                    framebuf.Dispose();
                    return null;
                }
                return null;
            });
        }
        /// <summary>
        /// One playback step, which is skipped without parking when a draw is in progress, when the
        /// computed frame equals the shown one, or when it is out of range. Playback therefore
        /// drops frames rather than queueing them. It returns true once a read was attempted, even
        /// if no image came back.
        /// </summary>
        private async Task<bool> SetPreviewPlayAsync(double nextDispMSec)
        {
            if (this.IsCloseFlag) return false;
            if (this.NowSetPreviewDraw) return false;
            int dispFrameNo = this.CalcMSecToFrameNo(nextDispMSec, this._mov_fps);
            //ループ対策
            if (NowDispPreviewFrameNum == dispFrameNo) return false;
            //時間外ならリターン
            if (!IsRange(dispFrameNo, 0, this._totalFramCalc)) return false;
            this.NowSetPreviewDraw = true;
            // Each played frame is disposed by the using block after it has been displayed and
            // cached.
            using (Mat framebuf = await this.GetPlayPosFreeAsync(nextDispMSec))
            {
                if (this.IsCloseFlag)
                {
                    framebuf?.Dispose();
                    this.NowSetPreviewDraw = false;
                    return false;
                }
                if (framebuf == null)
                {
                    //マットなし
                    this.WriteFrameInfo("情報が取得できませんでした: " + dispFrameNo.ToString(), Brushes.Red);
                }
                else
                {
                    if (!framebuf.Empty())
                    {
                        using var bitSrc = framebuf.ToBitmap();
                        IntPtr intPtr = bitSrc.GetHbitmap();
                        try
                        {
                            this.PreviewImage.Source = Imaging.CreateBitmapSourceFromHBitmap(intPtr,
                                                                                    IntPtr.Zero,
                                                                                    Int32Rect.Empty,
                                                                                    BitmapSizeOptions.FromEmptyOptions());
                        }
                        finally
                        {
                            DeleteObject(intPtr);
                        }
                        this.NowDispPreviewFrameNum = dispFrameNo;
                    }
                    else
                    {
                        this.WriteFrameInfo("フレームが取得できませんでした: " + dispFrameNo.ToString(), Brushes.Black);
                        WriteableBitmap wb = new WriteableBitmap(this.ImageWidth, this.ImageHeight, 96, 96, PixelFormats.Bgr24, null);
                        this.PreviewImage.Source = wb;
                    }
                    // Played frames are cached too, so the strip can show them without decoding
                    // again.
                    if (this.ThumbBufferMax != 0)
                    {
                        this.TBufferPreviewAdd(dispFrameNo, framebuf, this.tbuff, this.IsTBufferForward, this._mov_fps, this.ThumbBufferMax, this.scroll_frame_image_width, this.scroll_frame_image_height);
                    }
                }
            }
            this.NowSetPreviewDraw = false;
            return true;
        }
        /// <summary>
        /// サムネ無しプレビュー再生
        /// </summary>
        private async void PreviewPlayAsync()
        {
            // Wall-clock playback: each step targets the start time plus elapsed time plus one
            // interval, so slow reads skip frames instead of slowing playback. Example at 29.97
            // fps: the interval is 33 ms. If the first step took 50 ms, there is no sleep and the
            // next target is about 83 ms past the start. A slider or key target resets the time
            // base. The loop ends when IsMoviePlay is cleared, the target reaches _totalFramCalc,
            // or the window closes.
            if (!IsvCapActive(this.vCapture)) return;
            this.TrimListBox.IsEnabled = false;
            this._timer.Start();
            this.WriteFrameInfo("Play Pos:" + GetFrameToTimeSpanString(this.NowDispPreviewFrameNum, this._mov_fps), Brushes.Black);
            this.IsTBufferForward = true;
            double startMovieMSec = this.CalcFrameNoToMSec(this.NowDispPreviewFrameNum, this._mov_fps);
            int interval = (int)(1000 / this._mov_fps);
            double nextframmsec = startMovieMSec + interval;
            Stopwatch totalSW = new Stopwatch();
            Stopwatch sw = new Stopwatch();
            totalSW.Start();
            sw.Start();
            int old_frameno = -1;
            while (this.IsMoviePlay)
            {
                await this.SetPreviewPlayAsync(nextframmsec);
                int nextframe;
                if (IsMoviePlaySliderChange)
                {
                    nextframmsec = targetSliderChangeMSec;
                    // Subtracting one interval makes the next computed target continue from the
                    // requested time plus the elapsed time, since the stopwatch restarts from
                    // zero.
                    startMovieMSec = nextframmsec-interval;
                    sw.Stop();
                    totalSW.Reset();
                    totalSW.Start();
                    IsMoviePlaySliderChange = false;
                    nextframe = this.CalcMSecToFrameNo(nextframmsec, this._mov_fps);
                    this.WriteFrameInfo("SliderPosMove:" + nextframe.ToString(), Brushes.Black);
                }
                else
                {
                    this.UpdateThumb();
                    sw.Stop();
                    int mssleep = interval - (int)sw.ElapsedMilliseconds;
                    // Sleeps only when at least 10 ms of the interval remain.
                    if (mssleep >= 10) await Task.Delay(mssleep);
                    nextframmsec = startMovieMSec + totalSW.ElapsedMilliseconds + interval;
                    nextframe = this.CalcMSecToFrameNo(nextframmsec, this._mov_fps);
                }
                
                
                sw.Reset();
                sw.Start();

                // Colours and the end check run only when the computed frame changes.
                if (old_frameno != nextframe)
                {
                    if (!this.IsKeyProc)
                    {
                        this.PreviewTrimColorUpdate(this.trimList, this.trimList[this.TrimListBox.SelectedIndex], this.NowDispPreviewFrameNum, this.SliderFrameCount, this.SliderFrameToTime, this.PreviewGrid);
                    }
                    if (nextframe >= this._totalFramCalc | this.IsCloseFlag)
                    {
                        this.IsMoviePlay = false;
                    }
                    old_frameno = nextframe;
                }
            }
            totalSW.Stop();
            sw.Stop();
            this.PreviewPlayStop();
            // Reaching the end redraws the final slider position through the normal single-frame
            // path.
            if (this.trimSlider.Value >= this.trimSlider.Maximum)
            {
                this.SliderMoveEnd();
            }
            this.WriteFrameInfo("Stop Pos:" + GetFrameToTimeSpanString(this.NowDispPreviewFrameNum, this._mov_fps), Brushes.Black);
            this.TrimListBox.IsEnabled = true;
        }

        private void SetMediaElementsPosition(int frameNum, double fps)
        {
        }

        /// <summary>
        /// Toggles playback. Starting disables the navigation, trim and image buttons and marks the
        /// play button red. PreviewPlayAsync is async void and keeps running until IsMoviePlay is
        /// cleared.
        /// </summary>
        private void PreviewStartPauseThumb()
        {
            //今の状態が再生停止かどうか
            if (!this.IsMoviePlay)
            {
                this.PlayButton.Content = "▶";
                this.PlayButton.Foreground = new SolidColorBrush(Colors.Red);
                this.TopButton.IsEnabled = false;
                this.EndButton.IsEnabled = false;
                this.TrimTopButton.IsEnabled = false;
                this.TrimEndButton.IsEnabled = false;
                this.ImgButton.IsEnabled = false;
                this.AddButton.IsEnabled = false;
                this.DellButoon.IsEnabled = false;
                this.IsMoviePlay = true;
                this.PreviewPlayAsync();
            }
            else
            {
                this.PreviewPlayStop();
            }
        }

        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            this.PreviewStartPauseThumb();
        }
        /// <summary>
        /// Jumps to an absolute frame after clamping it. The same frame or a closed capture does
        /// nothing. A jump that arrives during a draw is parked, the same way DrawPreviewAsync
        /// parks requests.
        /// </summary>
        private async void PreviewJumpAsync(int nextframe)
        {
            if (nextframe == this.NowDispPreviewFrameNum) return;
            if (!IsvCapActive(this.vCapture)) return;
            nextframe = this.ConvertRangeInt(nextframe, 0, this._totalFramCalc);
            if (this.NowSetPreviewDraw)
            {
                this.IsPreviewWaitFlag = true;
                this.SetPreviewWaitFrameNo = nextframe;
                return;
            }
            await this.DrawPreviewAsync(nextframe);
            this.DefFocus();
        }
        /// <summary>
        /// Aims for about 20 slider ticks. The spacing is total/20, rounded down to a multiple of
        /// 1800 frames above 1800 and of 9000 above 9000, and raised to one second of frames when
        /// shorter. Example: 162000 frames give 8100, rounded to 7200; 300 frames at 30 fps give
        /// 15, raised to 30.
        /// </summary>
        private void SetTrimTickFrequency()
        {
            int ticNum = 20; //20本目安
            int fps_int = (int)(Math.Round(this._mov_fps));
            int par = this._totalFramCalc / ticNum;
            int min = 30 * 60;
            int max = min * 5;
            if (par > min)
            {
                if (par > max)
                {
                    par = par / max * max;
                }
                else
                {
                    par = par / min * min;
                }
            }
            else if (par < fps_int)
            {
                par = fps_int;
            }
            this.trimSlider.TickFrequency = par;
        }

        /// <summary>
        /// The flag is set before Value, so the ValueChanged handler does not seek back to the
        /// frame just drawn.
        /// </summary>
        private void UpdateSliderFrame(int frame)
        {
            this._sliderValueChangedByProgram = true;
            this.SliderFrameToTime.Text = GetFrameToTimeSpanString(frame, this._mov_fps);
            this.trimSlider.Value = frame;
        }
        
        /// <summary>
        /// Shows the trim as the slider's selection, clamped to 0.._totalFramCalc. It warns when
        /// Start is negative or End passes the safe margin. The trim's own values stay unclamped.
        /// </summary>
        private void TrimChangeSliderRangeUpdate(TrimRange tr)
        {
            this._sliderValueChangedByProgram = true;
            int no = tr.Start;
            if (no < 0) this.WriteFrameInfo("error " + "Trim[" + tr.No.ToString() + "] Start フレームがマイナスです: " + no.ToString(), Brushes.Red);
            this.trimSlider.SelectionStart = this.ConvertRangeInt(no, 0, this._totalFramCalc);

            no = tr.End;
            if (no > this._totalFramCalc) this.WriteFrameInfo("Trim[" + tr.No.ToString() + "] Endが安全表示マージンを超えています", Brushes.Red);
            this.trimSlider.SelectionEnd = this.ConvertRangeInt(tr.End, 0, this._totalFramCalc);
            if (!this.IsKeyProc)
            {
                this.PreviewTrimColorUpdate(this.trimList, this.trimList[this.TrimListBox.SelectedIndex], this.NowDispPreviewFrameNum, this.SliderFrameCount, this.SliderFrameToTime, this.PreviewGrid);
            }
        }
        
        /// <summary>
        /// Handshake with the slider: code that sets Value raises this flag first, and
        /// SliderValueChangeAsync then skips seeking and clears it. A false value means the change
        /// came from the user.
        /// </summary>
        private bool _sliderValueChangedByProgram = true;
        /// <summary>
        /// A user slider move seeks. During playback the target is handed to the play loop;
        /// otherwise the value is clamped and drawn.
        /// </summary>
        private async void SliderValueChangeAsync()
        {
            if (!this._sliderValueChangedByProgram)
            {
                if (this.IsMoviePlay)
                {
                    this.MoviePlaySetNextPosSliderMove(this.trimSlider.Value);
                }
                else
                {
                    this.trimSlider.Value = this.ConvertRangeDouble(trimSlider.Value, 0, this.trimSlider.Maximum);
                    await this.DrawPreviewAsync((int)this.trimSlider.Value);
                }
            }
            this._sliderValueChangedByProgram = false;
            this.DefFocus();
        }
        private void TrimSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            this.SliderValueChangeAsync();
        }
        /// <summary>
        /// Redraws the slider's final value when the mouse or key is released. DrawPreviewAsync
        /// ignores it if that frame is already shown.
        /// </summary>
        private async void SliderMoveEnd()
        {
            this._sliderValueChangedByProgram = true;
            int pos = (int)this.trimSlider.Value;
            if (!this.IsMoviePlay)
            {
                await this.DrawPreviewAsync(pos);
            }
            this._sliderValueChangedByProgram = false;
        }
        private void TrimSlider_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            this.SliderMoveEnd();
        }

        private void TrimSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            this.SliderMoveEnd();
        }

        /// <summary>
        /// Truncates, so at 30 fps, 1033 ms is 30.99 frames and becomes frame 30.
        /// </summary>
        private int CalcMSecToFrameNo(double MSec, double _fps)
        {
            return (int)(MSec * _fps / 1000);
        }
        /// <summary>
        /// Inverse of CalcMSecToFrameNo without rounding: frame 30 at 30 fps is 1000 ms.
        /// </summary>
        private double CalcFrameNoToMSec(double frameNo, double _fps)
        {
            return frameNo * 1000 / _fps;
        }
        /// <summary>
        /// 範囲内か
        /// </summary>
        /// <param name="no"></param>
        /// <param name="top"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        private bool IsRange(double no, double top, double end)
        {
            // Inclusive at both ends.
            return (no >= top) && (no <= end);
        }

        /// <summary>
        /// Clamps to [top, end], checking the lower bound first.
        /// </summary>
        private double ConvertRangeDouble(double no, double top, double end)
        {
            if (no < top) return top;
            if (no > end) return end;
            return no;
        }
        private int ConvertRangeInt(int no, int top, int end)
        {
            if (no < top) return top;
            if (no > end) return end;
            return no;
        }

        private void TrimTopButton_Click(object sender, RoutedEventArgs e)
        {
            this.KeyProcTrimTopMove();
        }

        private void TrimEndButton_Click(object sender, RoutedEventArgs e)
        {
            this.KeyProcTrimEndMove();
        }
        /// <summary>
        /// Marks wheel events over the CM list as handled, so the list itself does not scroll.
        /// </summary>
        private void CmInfoListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
        }
        /// <summary>
        /// Clicking a CM entry draws its frame. The item is found from the clicked element, so
        /// clicks on empty list space do nothing.
        /// </summary>
        private async void CmInfoListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            
            ListBoxItem? item = ItemsControl.ContainerFromElement(CmInfoListBox, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item != null)
            {
                CmInfo ci = (CmInfo)item.Content;
                if (NowDispPreviewFrameNum != ci.No)
                {
                    await DrawPreviewAsync(ci.No);
                }
            }
        }

        private void PreviewImage_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.PreviewStartPauseThumb();
        }

        /// <summary>
        /// Outside playback, wheel up steps one frame back and wheel down one frame forward.
        /// </summary>
        private async void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!this.IsMoviePlay)
            {
                if (e.Delta > 0)
                {
                    await this.DrawPreviewAsync(this.NowDispPreviewFrameNum - 1);
                }
                else
                {
                    await this.DrawPreviewAsync(this.NowDispPreviewFrameNum + 1);
                }
            }
        }

        /// <summary>
        /// Selecting a trim updates the slider selection (except during init or playback), the
        /// totals, the scroll position and the strip. IsKeyProc suppresses the strip refresh, so
        /// batch changes can refresh once at the end.
        /// </summary>
        private void TrimListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Keyboard.ClearFocus();
            if (!this.IsInitFlag && !this.IsMoviePlay)
            {
                var item = (IList)e.AddedItems;
                if (item.Count > 0)
                {
                    TrimRange tr = (TrimRange)item[0];
                    this.TrimChangeSliderRangeUpdate(tr);
                }
            }
            this.TrimInfoUpdate();
            this.TrimListBox.ScrollIntoView(this.TrimListBox.SelectedItem);
            this.IsScrollReset = true;
            this.DefFocus();
            if (!this.IsKeyProc)
            {
                UpdateThumb();
            }
        }

        /// <summary>
        /// Sets the slider without the programmatic flag, so its ValueChanged handler treats the
        /// change as a user seek and draws that frame. This is skipped while IsKeyProc is set,
        /// which SetCmInfoSelectNum uses when it only syncs the selection.
        /// </summary>
        private void CmInfoListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Keyboard.ClearFocus();
            if (!this.IsKeyProc && !this.IsInitFlag && !this.IsMoviePlay)
            {
                var item = (IList)e.AddedItems;
                if (item.Count > 0)
                {
                    CmInfo cmInfo = (CmInfo)item[0];
                    this.trimSlider.Value = ConvertRangeInt(cmInfo.No, 0, this._totalFramCalc);
                }
            }
            CmInfoListBox.ScrollIntoView(this.CmInfoListBox.SelectedItem);
            this.DefFocus();
        }

        /// <summary>
        /// Moves the selection by inc, clamped to the list, and updates the slider selection
        /// synchronously. With moveActive, the preview then jumps to the new trim's Start.
        /// </summary>
        private async void TrimListChangeAsync(int inc, bool moveActive)
        {
            int idx = ConvertRangeInt((this.TrimListBox.SelectedIndex + inc), 0, (this.TrimListBox.Items.Count) - 1);
            this.TrimListBox.SelectedIndex = idx;
            this._sliderValueChangedByProgram = true;
            this.TrimChangeSliderRangeUpdate(this.GetNowTrimRange(this.trimList,this.TrimListBox));
            if (moveActive)
            {
                await this.DrawPreviewAsync(this.trimList[idx].Start);
            }
        }
        /// <summary>
        /// Selects by absolute index, clamped. TrimDel passes idx - 1, so deleting the first trim
        /// selects the new first trim.
        /// </summary>
        private void TrimListChangeAbs(int idx)
        {
            idx = ConvertRangeInt(idx, 0, (this.TrimListBox.Items.Count) - 1);
            this.TrimListBox.SelectedIndex = idx;
            this.TrimChangeSliderRangeUpdate(this.GetNowTrimRange(this.trimList, this.TrimListBox));
        }
        /// <summary>
        /// 再生中のスライダーシフト予約
        /// </summary>
        /// <param name="nextFrame"></param>
        private void MoviePlaySetNextPosSliderMove(double nextFrame)
        {
            // Stores a seek for the play loop, converted to milliseconds. PreviewPlayAsync applies
            // it after the step in progress.
            IsMoviePlaySliderChange = true;
            targetSliderChangeMSec = CalcFrameNoToMSec(nextFrame, this._mov_fps);
        }

        /// <summary>
        /// Toggles the strip, stopping playback first.
        /// </summary>
        private void KeyEventScrollDispChange()
        {
            if (this.IsMoviePlay)
            {
                this.PreviewPlayStop();
            }
            this.IsScrollDisp = !this.IsScrollDisp;
            String str = this.IsScrollDisp ? "ON" : "OFF";
            this.WriteFrameInfo("Scroll Thumb " + str, Brushes.Black);
            this.ScrollDispSizeUpdate();
        }

        /// <summary>
        /// When IsBeep is set, plays a sound on a worker task: the balloon sound if its file
        /// exists, otherwise the system asterisk. Errors are swallowed.
        /// </summary>
        private void SoundPlayAsync()
        {
            if (!IsBeep) return;
            Task.Run(() =>
            {
                try
                {
                    string wavFile = @"C:\Windows\Media\Windows Balloon.wav";
                    if (System.IO.File.Exists(wavFile))
                    {
                        System.Media.SoundPlayer sp = new System.Media.SoundPlayer(wavFile);
                        sp.Play();
                    }
                    else
                    {
                        System.Media.SystemSounds.Asterisk.Play();
                    }
                }
                catch
                {

                }
            });
        }

        private void SoundPlayAsyncAsterisk()
        {
            if (!this.IsBeep) return;
            Task.Run(() =>
            {
                try
                {
                    System.Media.SystemSounds.Asterisk.Play();
                }
                catch
                {

                }
            });
        }

        /// <summary>
        /// Checks that a frame can become an edge of the trim at 0-based index idx without entering
        /// another trim. It must be after the End of every lower-numbered trim and before the Start
        /// of every higher-numbered one. Example with [0,99], [200,299], [400,499] and trim 2
        /// selected: 150 passes, while 99 and 400 fail. A single trim always passes. The check
        /// relies on No following Start order.
        /// </summary>
        private bool IsTrimRangeOtherCheck(int dispNo, int idx)
        {
            if (this.trimList.Count <= 1) return true;
            idx++;
            foreach (TrimRange tr in this.trimList)
            {
                int no = tr.No;
                if(no == idx) continue;
                if (no < idx)
                {
                    if (dispNo <= tr.End) return false;
                }
                else
                {
                    if (dispNo >= tr.Start) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Selects the first trim containing the frame, unless the selected trim already contains
        /// it. With a single trim nothing changes. A message reports each outcome.
        /// </summary>
        private void SetActiveTrimRangeFromNum(int setFrameNo)
        {
            bool isActiveFind = false;
            if (this.trimList.Count <= 1)
            {
                this.WriteFrameInfo("activate:Trimは一つなので変更されません", Brushes.Green);
                return;
            }
            TrimRange trim = this.GetNowTrimRange(this.trimList, this.TrimListBox);
            if (trim.Start <= setFrameNo && setFrameNo <= trim.End)
            {
                
                this.WriteFrameInfo("activate:Trimは選択済みです", Brushes.Green);
                return;
            }
            for (int i = 0; i< this.trimList.Count;i++)
            {
                TrimRange tr = this.trimList[i];
                if (setFrameNo >= tr.Start)
                {
                    if (setFrameNo >= tr.Start && setFrameNo <= tr.End)
                    {
                        isActiveFind = true;
                        this.IsScrollReset = true;
                        this.TrimListBox.SelectedIndex = i;
                        break;
                    }
                }
            }
            if (!isActiveFind)
            {
                this.WriteFrameInfo("activate:表示フレームはTrim範囲にありません", Brushes.Red);
                return;
            }
            this.WriteFrameInfo("activate:表示フレームのTrimを選択", Brushes.Black);

        }

        /// <summary>
        /// Shows the CM list when flg is set and entries exist; an empty list stays hidden.
        /// </summary>
        public void CmInfoSet(bool flg)
        {
            if (this.cmInfoList.Count == 0)
            {
                this.IsInfoDisp = false;
            }
            else
            {
                this.IsInfoDisp = flg;
            }
            this.CmInfoListBox.IsEnabled = this.IsInfoDisp;
            this.CmInfoListBox.Visibility = this.IsInfoDisp ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Toggles the CM list the same way and reports the new state and the entry count.
        /// </summary>
        private void CmInfoChange()
        {
            if (this.cmInfoList.Count == 0)
            {
                this.IsInfoDisp = false;
            }
            else
            {
                this.IsInfoDisp = !this.IsInfoDisp;
            }
            this.CmInfoListBox.IsEnabled = this.IsInfoDisp;
            this.CmInfoListBox.Visibility = this.IsInfoDisp ? Visibility.Visible : Visibility.Hidden;
            this.WriteFrameInfo("CM解析詳細:" + IsInfoDisp.ToString() + "(count " + this.cmInfoList.Count.ToString() + ")", Brushes.Blue);
        }

        /// <summary>
        /// Selects the last CM entry whose No is at or before num. Example: with Nos 100, 500 and
        /// 900, num 600 selects 500 and num 50 selects the first entry. IsKeyProc is raised so
        /// CmInfoListBox_SelectionChanged does not move the slider.
        /// </summary>
        private void SetCmInfoSelectNum(int num)
        {
            this.IsKeyProc = true;
            int i = 0;
            for (; i < this.cmInfoList.Count; i++)
            {
                if (num < this.cmInfoList[i].No) break;
            }
            this.CmInfoListBox.SelectedIndex = ConvertRangeInt(i-1, 0, this.cmInfoList.Count - 1);
            this.IsKeyProc = false;
        }

        private void DebugInfoChange()
        {
            this.IsDebug = !this.IsDebug;
            this.DebugInfoListBox.Visibility = IsDebug ? Visibility.Visible : Visibility.Hidden;
            this.DebugInfoUpdate();
            this.WriteFrameInfo("[D]デバッグ情報表示切替", Brushes.Blue);
        }

        /// <summary>
        /// Sets _mov_fps to 29 so debug times can be formatted before a video is open.
        /// Window_Loaded later replaces it with the video's real rate.
        /// </summary>
        public void SetDebugInfoChange(bool flag)
        {
            this._mov_fps = 29;
            this.IsDebug = flag;
            this.DebugInfoListBox.Visibility = IsDebug ? Visibility.Visible : Visibility.Hidden;
            this.DebugInfoUpdate();
            this.WriteFrameInfo("[D]デバッグ情報表示切替", Brushes.Blue);
        }

        ObservableCollection<CmInfo> debugInfoList = new ObservableCollection<CmInfo>();
        public void DebugInfoAdd(int no, String mess)
        {
            CmInfo cmInfo = new CmInfo();
            cmInfo.No = no;
            cmInfo.InfoString = mess;
            this.debugInfoList.Add(cmInfo);
        }

        /// <summary>
        /// One debug row: "*" when the key is locked, then the key number, its step as a time and
        /// in frames, and the comment.
        /// </summary>
        public void DebugInfoAddMess(int no, bool _lock, int _frame, String mess)
        {
            string s = "";
            if (_lock)
            {
                s = "*";
            }
            else
            {
                s = " ";
            }
            s += "Num" + no.ToString() + " [ " + GetFrameToTimeSpanString(_frame,this._mov_fps) + "] :   " + _frame.ToString() + "   / " + mess;
            this.DebugInfoAdd(no, s);
        }

        /// <summary>
        /// Rebuilds the debug list only while it is shown, putting the row numbers in the No
        /// column.
        /// </summary>
        private void DebugInfoUpdate()
        {
            if(!IsDebug)
            {
                return;
            }
            this.debugInfoList.Clear();
            this.DebugInfoAdd( -1, "【NumKey Settings】(debug)[* = Lock]");
            this.DebugInfoAddMess( 0, this.Num0_lock, this.Num0_frame, this.Num0_Comment);
            this.DebugInfoAddMess(1, this.Num1_lock, this.Num1_frame, this.Num1_Comment);
            this.DebugInfoAddMess(2, this.Num2_lock, this.Num2_frame, this.Num2_Comment);
            this.DebugInfoAddMess(3, this.Num3_lock, this.Num3_frame, this.Num3_Comment);
            this.DebugInfoAddMess(4, this.Num4_lock, this.Num4_frame, this.Num4_Comment);
            this.DebugInfoAddMess(5, this.Num5_lock, this.Num5_frame, this.Num5_Comment);
            this.DebugInfoAddMess(6, this.Num6_lock, this.Num6_frame, this.Num6_Comment);
            this.DebugInfoAddMess(7, this.Num7_lock, this.Num7_frame, this.Num7_Comment);
            this.DebugInfoAddMess(8, this.Num8_lock, this.Num8_frame, this.Num8_Comment);
            this.DebugInfoAddMess(9, this.Num9_lock, this.Num9_frame, this.Num9_Comment);
            this.DebugInfoAdd(10, "【Ctrl Reverse】: " + this.IsCtrlReverse.ToString());
            this.DebugInfoAdd(11, "【Key Page】: U " + this.PageUpNum.ToString() + "/ D " + this.PageDownNum.ToString());
            this.DebugInfoAdd(12,
                "【Key Arrow】: U " + this.ArrowKeyUNum.ToString() +
                "/ D " + this.ArrowKeyDNum.ToString() +
                "/ L " + this.ArrowKeyLNum.ToString() +
                "/ R " + this.ArrowKeyRNum.ToString());
            this.DebugInfoAdd(13, "【SafeMargin】:  " + this.MovieEnd_SafeMargin.ToString());
            string strNearPanel;
            strNearPanel = "【NearThumb】: [" + this.NearPanelMode.ToString() + "] ";
            switch(NearPanelMode)
            {
                case 1:
                    strNearPanel += "50%/ Scroll 30f";
                    break;
                case 2:
                    strNearPanel += "75%/ Scroll 30f";
                    break;
                case 3:
                    strNearPanel += "100%/ Scroll 30f";
                    break;
                case 4:
                    strNearPanel += "非表示/ Scroll 15f";
                    break;
                case 5:
                    strNearPanel += "50%/ Scroll 15f";
                    break;
                case 6:
                    strNearPanel += "75%/ Scroll 15f";
                    break;
                case 7:
                    strNearPanel += "100%/ Scroll 15f";
                    break;
                case 0:
                default:
                    strNearPanel += "非表示/ Scroll 30f";
                    break;
            }
            DebugInfoAdd(14, strNearPanel);
            if(this.tbuff != null)
            {
                this.DebugInfoAdd(15, "【ThumbCache】:  " + this.tbuff.Count.ToString() + "/ " + ThumbBufferMax.ToString());
            }
            else
            {
                this.DebugInfoAdd(15, "【ThumbCache】:  開始時未割当(表示切替時のみ)");
            }
            if (this.fpsRate != "")
            {
                this.DebugInfoAdd(16, this.fpsRate);
            }
        }

        /// <summary>
        /// Moves the selected trim's Start to the shown frame when the frame differs from Start,
        /// stays clear of neighbouring trims and does not pass End. Example: trim [100,500], with
        /// the previous trim ending at 50 and frame 80 shown, becomes [80,500] and reports -20
        /// frames. A refusal is reported in red. The CM selection and slider bars are refreshed
        /// either way.
        /// </summary>
        private void KeyProcTrimTopMove()
        {
            int pos = this.ConvertRangeInt(this.NowDispPreviewFrameNum, 0, this._totalFramCalc);
            TrimRange tr = this.GetNowTrimRange(this.trimList, this.TrimListBox);
            if (tr.Start != pos)
            {
                if (this.IsTrimRangeOtherCheck(this.NowDispPreviewFrameNum, this.TrimListBox.SelectedIndex))
                {
                    if (pos <= tr.End)
                    {
                        int bufStart = tr.Start;
                        tr.Start = pos;
                        if (tr.End < tr.Start) tr.End = tr.Start;
                        this.IsTrimMatch(tr);
                        this.TrimChangeSliderRangeUpdate(tr);
                        this.TrimChangeResetPreview(tr.Start);
                        this.TrimInfoUpdate();

                        this.IsScrollReset = true;
                        this.UpdateThumb();
                        this.PreviewTrimColorUpdate(this.trimList, this.trimList[this.TrimListBox.SelectedIndex], this.NowDispPreviewFrameNum, this.SliderFrameCount, this.SliderFrameToTime, this.PreviewGrid);
                        this.WriteFrameInfo("Trim[" + tr.No.ToString() + 
                            "] Top: " + bufStart.ToString("#,0") + 
                            " > " + pos.ToString("#,0") + "(" + (pos - bufStart).ToString("#,0") + "f)", Brushes.Black);
                        this.SoundPlayAsync();
                    }
                    else
                    {
                        this.WriteFrameInfo("End位置より後ろが指定されています: " + pos.ToString("#,0"), Brushes.Red);
                        this.SoundPlayAsyncAsterisk();
                    }
                }
                else
                {
                    this.WriteFrameInfo("他のTrim範囲と被っています: " + pos.ToString("#,0"), Brushes.Red);
                    this.SoundPlayAsyncAsterisk();
                }
            }

            this.SetCmInfoSelectNum(pos);
            this.UpdateSliderImage();
        }
        /// <summary>
        /// Mirror of KeyProcTrimTopMove for End, where the frame must not be before Start. Example:
        /// [100,500] with frame 620 shown becomes [100,620], a change of +120 frames, provided no
        /// later trim starts at or before 620.
        /// </summary>
        private void KeyProcTrimEndMove()
        {
            int pos = this.ConvertRangeInt(this.NowDispPreviewFrameNum, 0, this._totalFramCalc);
            TrimRange tr = this.GetNowTrimRange(this.trimList, this.TrimListBox);
            if (tr.End != pos)
            {
                if (this.IsTrimRangeOtherCheck(this.NowDispPreviewFrameNum, this.TrimListBox.SelectedIndex))
                {
                    if (pos >= tr.Start)
                    {
                        int bufEnd = tr.End;
                        tr.End = pos;
                        if (tr.End < tr.Start) tr.Start = tr.End;
                        this.IsTrimMatch(tr);
                        this.TrimChangeSliderRangeUpdate(tr);
                        this.TrimChangeResetPreview(tr.End);
                        this.TrimInfoUpdate();

                        this.IsScrollReset = true;
                        this.UpdateThumb();
                        this.PreviewTrimColorUpdate(this.trimList, this.trimList[this.TrimListBox.SelectedIndex], this.NowDispPreviewFrameNum, this.SliderFrameCount, this.SliderFrameToTime, this.PreviewGrid);
                        this.WriteFrameInfo("Trim[" + tr.No.ToString() + 
                            "] End: " + bufEnd.ToString("#,0") + 
                            " > " + pos.ToString("#,0") + 
                            "(" + (pos - bufEnd).ToString("#,0") + "f)", Brushes.Black);
                        this.SoundPlayAsync();
                    }
                    else
                    {
                        this.WriteFrameInfo("Start位置より前が指定されています: " + pos.ToString("#,0"), Brushes.Red);
                        this.SoundPlayAsyncAsterisk();
                    }
                }
                else
                {
                    this.WriteFrameInfo("他のTrim範囲と被っています: " + pos.ToString("#,0"), Brushes.Red);
                    this.SoundPlayAsyncAsterisk();
                }
            }

            this.SetCmInfoSelectNum(pos);
            this.UpdateSliderImage();
        }
        /// <summary>
        /// Relative move by nextFrame, multiplied by the Ctrl factors, with both applied when both
        /// keys are down. It reports the distance actually moved after clamping. With no movement,
        /// it reports the edge at frame 0 or _totalFramCalc and returns false. Example: F5 moves 1
        /// frame, or 30 with a Left Ctrl multiplier of 30.
        /// </summary>
        private async Task<bool> PreviewMove(int nextFrame)
        {
            bool ctrlRKey = (Keyboard.GetKeyStates(Key.RightCtrl) & KeyStates.Down) == KeyStates.Down;
            bool ctrlLKey = (Keyboard.GetKeyStates(Key.LeftCtrl) & KeyStates.Down) == KeyStates.Down;
            if (this.IsCtrlReverse)
            {
                bool wk = ctrlRKey;
                ctrlRKey = ctrlLKey;
                ctrlLKey = wk;
            }
            if (ctrlRKey)
            {
                nextFrame *= this.CtrlRKeyMagnification;
            }
            if (ctrlLKey)
            {
                nextFrame *= this.CtrlLKeyMagnification;
            }
            
            int move_frame = this.NowDispPreviewFrameNum;
            
            await this.DrawPreviewAsync(this.NowDispPreviewFrameNum + nextFrame);
            move_frame = this.NowDispPreviewFrameNum - move_frame;
            int abs_move_frame  = Math.Abs(move_frame);
            if (move_frame == 0)
            {
                if (this.NowDispPreviewFrameNum == 0)
                {
                    this.WriteFrameInfo("▼先端フレーム", Brushes.Black);
                    this.SoundPlayAsync();
                }
                else if (this.NowDispPreviewFrameNum == this._totalFramCalc)
                {
                    this.WriteFrameInfo("▼表示終端フレーム", Brushes.Black);
                    this.SoundPlayAsync();
                }
                return false;
            }
            // The rough time text assumes a fixed 30 frames per second rather than _mov_fps, so
            // 2000 frames reads as 1 minute 6 seconds. Moves of 30 frames or fewer get no time
            // text.
            String strTime = "";
            if (abs_move_frame > 30)
            {
                strTime = "/ 約 ";
                if (nextFrame < 0) strTime += "-";
                int fm = abs_move_frame;
                if (abs_move_frame > 30 * 60)
                {
                    strTime += (abs_move_frame / (30 * 60)).ToString("#,0") + "分 ";
                    fm = abs_move_frame % (30 * 60);
                }
                strTime += (fm / 30).ToString() + "秒";
            }
            this.WriteFrameInfo("Move: " + move_frame.ToString("#,0") +"f " + strTime, Brushes.Black);
            return true;
        }

        /// <summary>
        /// Numpad action. With Right Ctrl it returns the selected trim's length (End - Start + 1,
        /// so [100,399] gives 300) for the caller to store, or -1 when the key is locked. Otherwise
        /// it moves by num, backward with Left Ctrl, and returns 0. The caller stores only values
        /// above 0.
        /// </summary>
        private async Task<int> NumKeyProc(bool ctrlRKey, bool ctrlLKey, String mess, int num, bool numberlock)
        {
            if (ctrlRKey)
            {
                if (numberlock)
                {
                    this.WriteFrameInfo(mess + "編集はロックされています", Brushes.Red);
                    this.SoundPlayAsync();
                    return -1;
                }
                
                TrimRange tr = this.trimList[this.TrimListBox.SelectedIndex];
                num = tr.End - tr.Start + 1;
                this.WriteFrameInfo(mess + "選択TrimFrameをSet > " + num.ToString("#,0"), Brushes.Black);
                return num;
            }
            if (ctrlLKey)
            {
                num *= -1;
            }
            if (num != 0)
            {
                this.WriteFrameInfo(mess + " Move(" + num.ToString("#,0") + "f)", Brushes.Black);
                await this.DrawPreviewAsync(this.NowDispPreviewFrameNum + num);
            }
            else
            {
                this.WriteFrameInfo(mess + " 設定値が 0 です", Brushes.Black);
            }
            return 0;
        }
            /// <summary>
            /// 次のCM解析位置にカーソルを移動させる
            /// </summary>
            /// <returns>移動先FrameNo</returns>
        private int SetNextCmInfo()
        {
            // Finds the first CM entry after the shown frame and selects it. If there is none, it
            // selects the last entry and returns _totalFramCalc.
            int set_frame = this._totalFramCalc;
            int i=0;
            for (; i < this.cmInfoList.Count; i++)
            {
                int no = this.cmInfoList[i].No;
                if(this.NowDispPreviewFrameNum < no)
                {
                    set_frame = no;
                    break;
                }
            }
            this.CmInfoListBox.SelectedIndex = ConvertRangeInt(i, 0, this.cmInfoList.Count - 1);
            return set_frame;
        }
        /// <summary>
        /// Finds the last CM entry before the shown frame. If there is none, it selects the first
        /// entry and returns 0.
        /// </summary>
        private int SetPrevCmInfo()
        {
            int set_frame = 0;
            int i = this.cmInfoList.Count - 1;
            for (; i >= 0; i--)
            {
                int no = this.cmInfoList[i].No;
                if (this.NowDispPreviewFrameNum > no)
                {
                    set_frame = no;
                    break;
                }
            }
            this.CmInfoListBox.SelectedIndex = ConvertRangeInt(i, 0, this.cmInfoList.Count - 1);
            return set_frame;
        }

        /// <summary>
        /// Rebuilds trimList sorted by Start with No 1..n, using new objects. Clear empties the
        /// bound list box, so callers reselect with TrimListChangeAbs. Any TrimRange held before
        /// the call is no longer in the list. Items with equal Start keep their relative order.
        /// </summary>
        private void TrimListObservableCollectionReNumber()
        {
            // 新しい並びを作成
            var sortedItems = new ObservableCollection<TrimRange>(
               this.trimList.OrderBy(x => x.Start));
            this.trimList.Clear();
            int newno = 1;
            foreach (var item in sortedItems)
            {
                TrimRange tr_new = new TrimRange();
                tr_new.No = newno++;
                tr_new.Start = item.Start;
                tr_new.End = item.End;
                tr_new.IsChange = item.IsChange;
                tr_new.InitStart = item.InitStart;
                tr_new.InitEnd = item.InitEnd;
                this.trimList.Add(tr_new);
            }
        }
        /// <summary>
        /// Same renumbering, applied to a plain list.
        /// </summary>
        private void TrimListReNumber(List<TrimRange> tl)
        {
            // 新しい並びを作成
            var sortedItems = new List<TrimRange>(tl.OrderBy(x => x.Start));
            tl.Clear();
            int newno = 1;
            foreach (var item in sortedItems)
            {
                TrimRange tr_new = new TrimRange();
                tr_new.No = newno++;
                tr_new.Start = item.Start;
                tr_new.End = item.End;
                tr_new.IsChange = item.IsChange;
                tr_new.InitStart = item.InitStart;
                tr_new.InitEnd = item.InitEnd;
                tl.Add(tr_new);
            }
        }
        /// <summary>
        /// Adds a trim at the displayed frame, checking trims in list order. If the frame is before
        /// a trim's start, the new trim runs up to that start − 1. If it is strictly inside a trim,
        /// that trim is split after confirmation. If it is after every trim, the new trim
        /// runs to _totalFramCalc. A frame equal to a trim's start or end is refused.
        /// </summary>
        private bool TrimInsert()
        {
            // no counts the trims before the insertion point, which becomes the new trim's index
            // after renumbering. Example with [100,200] and [400,500]: frame 300 adds [300,399] at
            // index 1, and frame 600 adds [600,_totalFramCalc] at index 2. InitStart/InitEnd of -1
            // mark a trim that has never been saved.
            bool isActive = false;
            int no = 0;
            int frameNo = this.NowDispPreviewFrameNum;
            foreach (TrimRange tr in this.trimList)
            {
                if (frameNo < tr.Start)
                {
                    TrimRange ntr = new TrimRange();
                    ntr.No = 0;
                    ntr.Start = frameNo;
                    ntr.End = tr.Start - 1;
                    ntr.IsChange = true;
                    ntr.InitStart = -1;
                    ntr.InitEnd = -1;
                    this.trimList.Add(ntr);
                    // IsKeyProc keeps the selection handler from refreshing the strip and totals
                    // mid-update. The button and Insert-key paths refresh them afterwards.
                    this.IsKeyProc = true;
                    this.TrimListObservableCollectionReNumber(); //新リストが前送りになり、かつ、No若が入れ換わるらしい
                    this.TrimListChangeAbs(no);
                    this.IsKeyProc = false;
                    this.SoundPlayAsync();
                    this.WriteFrameInfo("Frame: " + frameNo.ToString() + " にTrim範囲を追加", Brushes.Blue);
                    return true;
                }
                else if (this.IsRange(frameNo, tr.Start, tr.End))
                {
                    if (frameNo == tr.Start || frameNo == tr.End)
                    {
                        this.WriteFrameInfo("このフレームはTrimの構成位置です", Brushes.Red);
                        this.SoundPlayAsync();
                        return false;
                    }
                    // Incrementing before break makes no the found trim's index plus one, which is
                    // the index the second half takes after renumbering.
                    isActive = true;
                    no++;
                    break;
                }
                no++;
            }            
            if (isActive)
            {
                String mess = "Trim 範囲内です。分割しますか？";
                MessageBoxResult mresult;
                if (this.IsBeep)
                {
                    mresult = System.Windows.MessageBox.Show(mess, "Trimの分割", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                }
                else
                {
                    mresult = System.Windows.MessageBox.Show(mess, "Trimの分割", MessageBoxButton.OKCancel);
                }
                if (mresult == MessageBoxResult.OK)
                {
                    // The trim that is split is the one the loop found, just before index no. Its
                    // end becomes the frame before the displayed one. Example: [100,500] split at
                    // 300 gives [100,299] and [300,500].
                    TrimRange otr = this.trimList[no - 1];
                    TrimRange ntr = new TrimRange();
                    ntr.No = 0;
                    ntr.Start = this.NowDispPreviewFrameNum;
                    ntr.End = otr.End;
                    ntr.IsChange = true;
                    ntr.InitStart = -1;
                    ntr.InitEnd = -1;
                    this.trimList.Add(ntr);
                    otr.End = this.NowDispPreviewFrameNum - 1;
                    otr.IsChange = true;
                    this.IsKeyProc = true;
                    this.TrimListObservableCollectionReNumber();
                    this.TrimListChangeAbs(no);
                    this.IsKeyProc = false;
                    this.WriteFrameInfo("Frame: " + frameNo.ToString() + " でTrim範囲を分割", Brushes.Blue);
                    return true;
                }
            }
            else
            {
                TrimRange ntr = new TrimRange();
                ntr.No = 0;
                ntr.Start = frameNo;
                ntr.End = this._totalFramCalc;
                ntr.IsChange = true;
                ntr.InitStart = -1;
                ntr.InitEnd = -1;
                this.trimList.Add(ntr);
                this.IsKeyProc = true;
                this.TrimListObservableCollectionReNumber();
                this.TrimListChangeAbs(no);
                this.IsKeyProc = false;
                this.SoundPlayAsync();
                this.WriteFrameInfo("Frame: " + frameNo.ToString() + " にTrim範囲を追加", Brushes.Blue);
                return true;
            }
            this.WriteFrameInfo("Trim挿入位置が見つかりませんでした", Brushes.Red);
            return false;
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            this.TrimInsert();
            this.UpdateSliderImage();
            this.IsScrollReset = true;
            this.UpdateThumb();
            this.TrimInfoUpdate();
        }

        /// <summary>
        /// Deletes the selected trim after confirmation. At least two trims must exist, and the
        /// shown frame must lie inside the selected trim. On OK, the selection moves to 0 first,
        /// then the trim is removed, the list renumbered and the previous index selected. After the
        /// dialog it returns true whatever the answer, so callers refresh in both cases.
        /// </summary>
        private bool TrimDel()
        {
            if (this.trimList.Count <= 1)
            {
                this.WriteFrameInfo("Trimは最低一つ必要です！", Brushes.Red);
                return false;
            }
            TrimRange tr = this.GetNowTrimRange(this.trimList, this.TrimListBox);
            if(!this.IsRange(this.NowDispPreviewFrameNum ,tr.Start,tr.End))
            {
                this.WriteFrameInfo("表示フレームが削除Trim範囲内にありません！", Brushes.Red);
                if (this.IsBeep)
                {
                    MessageBox.Show(this.FrameInfo.Text, "誤動作防止", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show(this.FrameInfo.Text, "誤動作防止", MessageBoxButton.OK);
                }
                return false;
            }
            String mess = "Trim [" + tr.No.ToString() + "] Start " + tr.Start.ToString("#,0") + " / End " + tr.End.ToString("#,0");
            MessageBoxResult mresult;
            if (this.IsBeep)
            {
                mresult = System.Windows.MessageBox.Show(mess, "選択Trimの削除", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            }
            else
            {
                mresult = System.Windows.MessageBox.Show(mess, "選択Trimの削除", MessageBoxButton.OKCancel);
            }
            if (mresult == MessageBoxResult.OK)
            {
                int idx = this.TrimListBox.SelectedIndex;
                this.IsKeyProc = true;
                this.TrimListBox.SelectedIndex = 0;
                this.trimList.Remove(tr);
                this.TrimListObservableCollectionReNumber();
                this.TrimListChangeAbs(idx - 1);
                // Called for its side effect of recomputing IsChange on the remaining trims.
                this.IsTrimChangeUpdate();
                this.IsKeyProc = false;
            }
            return true;
        }

        private void DellButoon_Click(object sender, RoutedEventArgs e)
        {
            this.TrimDel();
            this.UpdateSliderImage();
            this.IsScrollReset = true;
            this.UpdateThumb();
            this.TrimInfoUpdate();
        }

        /// <summary>
        /// UpdateThumb defers strip redraws while Left Shift is held. On key-up, once Shift is no
        /// longer down, KeyUpEventProcSingle runs the deferred redraw.
        /// </summary>
        private void ViewerWindowRoot_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            e.Handled = true;
            if (!this.IsMoviePlay)
            {
                //左shiftだと動作重くなる
                if (this.IsLeftShiftKeyDown)
                {
                    this.KeyUpEventProcSingle(e);
                }
            }
            if ((Keyboard.GetKeyStates(Key.LeftShift) & KeyStates.Down) == KeyStates.Down)
            {
                //まだ押している
            }
            else
            {
                this.IsLeftShiftKeyDown = false;
            }
        }
        /// <summary>
        /// Every key is marked handled at the window, so focused controls never act on it. Playback
        /// uses its own key map. Outside playback, a key arriving while IsKeyProc is set is
        /// rejected.
        /// </summary>
        private async void ViewerWindowRoot_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            e.Handled = true;
            if (!this.IsMoviePlay)
            {
                if (this.IsKeyProc)
                {
                    this.WriteFrameInfo("処理待ち：操作をキャンセル", Brushes.Red);
                }
                else
                {
                    await this.KeyEventProcSingle(e);
                }
            }
            else
            {
                this.KeyEventProcPlay(e);
            }
        }

        /// <summary>
        /// Marks the strip for rebuild even when IsLeftKeyUpReDraw is false, so the next
        /// UpdateThumb rebuilds it.
        /// </summary>
        private void ThumbnailFullDraw()
        {
            this.IsScrollReset = true; //強制的にサムネ更新
            if (!IsLeftKeyUpReDraw) return;
            this.UpdateThumb();
        }
        /// <summary>
        /// Runs the deferred redraw only after Shift is released and no draw or fetch is running.
        /// Otherwise it sets IsScrollUpdateWaitFlag and returns.
        /// </summary>
        private void KeyUpEventProcSingle(KeyEventArgs e)
        {
            if ((Keyboard.GetKeyStates(Key.LeftShift) & KeyStates.Down) == KeyStates.Down)
            {
                //まだ押している
            }
            else
            {
                this.IsLeftShiftKeyDown = false;
                if(this.IsKeyProc || this.IsDrawPreview| this.IsPreviewWaitFlag | this.IsPreviewFollow | this.IsDrawPreview | this.IsNowGetFrameThumb)
                {
                    this.IsScrollUpdateWaitFlag = true;
                    return;
                }
                this.ThumbnailFullDraw();
            }
        }

        /// <summary>
        /// Fire-and-forget redraw, so trim edit handlers need not await.
        /// </summary>
        private async void TrimChangeResetPreview(int fno)
        {
            await DrawPreviewAsync(fno);
        }

        /// <summary>
        /// IsDrawPreview makes UpdateThumb skip during the draw, and the strip is refreshed once
        /// afterwards.
        /// </summary>
        private async void PreviewTrimTopAsync()
        {
            this.IsDrawPreview = true;
            TrimRange tr = this.GetNowTrimRange(this.trimList, this.TrimListBox);
            this.WriteFrameInfo("SetPreview(Top): [" + tr.No.ToString() + "] " + tr.Start.ToString(), Brushes.Blue);
            await this.DrawPreviewAsync(tr.Start);
            this.IsDrawPreview = false;
            this.DefFocus();
            UpdateThumb();
        }

        /// <summary>
        /// Clamps the selection into the list, so no selection (-1) yields the first trim.
        /// </summary>
        private TrimRange GetNowTrimRange(ObservableCollection<TrimRange> ltr, ListBox lBox)
        {
            //不正値チェックは呼び出し側で行う
            int no = this.ConvertRangeInt(lBox.SelectedIndex, 0, ltr.Count - 1);
            return ltr[no];
        }

        /// <summary>
        /// Same as PreviewTrimTopAsync, but draws the trim's End.
        /// </summary>
        private async void PreviewTrimEndAsync()
        {
            this.IsDrawPreview = true;
            TrimRange tr = this.GetNowTrimRange(this.trimList, this.TrimListBox);
            this.WriteFrameInfo("SetPreview(End): [" + tr.No.ToString() + "] " + tr.End.ToString(), Brushes.Blue);
            await this.DrawPreviewAsync(tr.End);
            this.IsDrawPreview = false;
            this.DefFocus();
            this.UpdateThumb();
        }

        private void TopButton_Click(object sender, RoutedEventArgs e)
        {
            this.PreviewTrimTopAsync();
        }

        private void EndButton_Click(object sender, RoutedEventArgs e)
        {
            this.PreviewTrimEndAsync();
        }

        /// <summary>
        /// Returns keyboard focus to the play button after slider and list interactions.
        /// </summary>
        private void DefFocus()
        {
            this.PlayButton.Focus();
        }

        private String ImgCalcTime(int frameNo)
        {
            if (frameNo == 0) return "00.00.00.000";
            Double wk = frameNo * 1000 / vCapture.Fps;
            int sec = (int)(wk / 1000 / 3600);
            String fName = sec.ToString("D2") + ".";
            wk = wk % 3600000;
            sec = (int)(wk / 1000 / 60);
            fName += sec.ToString("D2") + ".";
            wk = wk % 60000;
            sec = (int)(wk / 1000);
            fName += sec.ToString("D2") + ".";
            wk = wk % 1000;
            fName += ((int)wk).ToString("D3")+"_"+frameNo.ToString();
            return fName;
        }

        /// <summary>
        /// Writes the shown frame to ImgSavePath as the TS file name, "_", ImgCalcTime and ext;
        /// Cv2.ImWrite chooses the format from the extension. With isChange false it saves at the
        /// decoded size. With isChange true it fetches through GetFrameToPreviewAsync resized to
        /// 1920x1080 (isFHD) or 1280x720.
        /// </summary>
        private async void ImgSaveProc(String ext, bool isChange, bool isFHD)
        {
            String imgName = Path.GetFileName(this.TSFileName) + "_" + this.ImgCalcTime(this.NowDispPreviewFrameNum) + ext;
            String outPath = System.IO.Path.Combine(this.ImgSavePath, imgName);
            if (!isChange)
            {
                Mat img;
                try
                {
                    // PosFrames seeks by frame index, unlike the millisecond seeks used elsewhere,
                    // and Read keeps the decoded size.
                    vCapture.Set(VideoCaptureProperties.PosFrames, this.NowDispPreviewFrameNum);
                    img = new Mat();
                    vCapture.Read(img);
                    if (img == null)
                    {
                        this.WriteFrameInfo("静止画用のフレームの取得に失敗しました。", Brushes.Red);
                        return;
                    }
                    if (img.Empty())
                    {
                        this.WriteFrameInfo("静止画用のフレームの取得できませんでした。", Brushes.Red);
                        img.Dispose();
                        return;
                    }
                    Cv2.ImWrite(outPath, img);
                    img.Dispose();
                }
                catch
                {
                    this.WriteFrameInfo("静止画用のフレームにアクセスできませんでした。", Brushes.Red);
                    return;
                }
            }
            else
            {
                int tWidth;
                int tHeight;

                if (isFHD)
                {
                    tWidth = 1920;
                    tHeight = 1080;
                }
                else
                {
                    tWidth = 1280;
                    tHeight = 720;
                }

                try
                {
                    using (Mat framebuf = await this.GetFrameToPreviewAsync(this.NowDispPreviewFrameNum, this.vCapture, tWidth, tHeight, this.IsBeep))
                    {
                        if (framebuf == null)
                        {
                            this.WriteFrameInfo("静止画用のフレームの取得に失敗しました。", Brushes.Red);
                            return;
                        }
                        if (!framebuf.Empty())
                        {
                            Cv2.ImWrite(outPath, framebuf);
                            framebuf.Dispose();
                        }
                        else
                        {
                            this.WriteFrameInfo("静止画用のフレームの取得に失敗しました。", Brushes.Red);
                            framebuf.Dispose();
                            return;
                        }
                    }
                }
                catch
                {
                    this.WriteFrameInfo("静止画用のフレームにアクセスできませんでした。", Brushes.Red);
                    return;
                }
            }
            this.WriteFrameInfo("Save" + ext + ": No " + this.NowDispPreviewFrameNum.ToString("#,0"), Brushes.Blue);
            this.SoundPlayAsync();
        }
        /// <summary>
        /// Entry point for still saves, refused during playback or without an open video. While a
        /// preview draw runs, the request is deferred to the end of that draw, and a newer request
        /// replaces an older one with a message.
        /// </summary>
        private void ImgSave(String ext, bool isChange, bool isFHD)
        {
            if (this.IsMoviePlay)
            {
                this.WriteFrameInfo("連続更新は静止画を保存できません", Brushes.Red);
                return;
            }
            if (!IsvCapActive(this.vCapture))
            {
                this.WriteFrameInfo("動画の用意ができていません", Brushes.Red);
                return;
            }
            // With no draw running, the save happens at once and any deferred request is cleared.
            if (!this.NowSetPreviewDraw)
            {
                this.ImgSaveProc(ext, isChange, isFHD);
                this.IsWaitImgSave = false;
            }
            else
            {
                if (this.IsWaitImgSave)
                {
                    this.WriteFrameInfo("静止画の保存処理が追い付いていません。終端フレームのみ保存されます。", Brushes.Black);
                }
                //wait
                this.WaitImgSave_ext = ext;
                this.WaitImgSave_change = isChange;
                this.WaitImgSave_fhd = isFHD;
                this.IsWaitImgSave = true;
            }
        }
        /// <summary>
        /// The button saves a PNG at the decoded size, like the V key.
        /// </summary>
        private void ImgButton_Click(object sender, RoutedEventArgs e)
        {
            this.ImgSave(".png", false, false);
        }
        /// <summary>
        /// ダブルクリック再描画防止
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void TrimListBox_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // IsDoubleClick keeps a second double-click from starting another draw while the first
            // is still awaiting.
            if (!this.IsDoubleClick)
            {
                this.IsDoubleClick = true;
                TrimRange tr = this.GetNowTrimRange(this.trimList, this.TrimListBox);
                await this.DrawPreviewAsync(tr.Start);
                this.IsDoubleClick = false;
            }
        }

        private void CmInfoListBox_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!this.IsDoubleClick)
            {
                this.IsDoubleClick = true;
                this.SetActiveTrimRangeFromNum(this.NowDispPreviewFrameNum);
                this.IsDoubleClick = false;
            }
        }
        /// <summary>
        /// Key map outside playback. When IsCtrlReverse is set, the Ctrl sides are swapped first,
        /// so every branch below sees the swapped values. It returns true for every key.
        /// </summary>
        private async Task<bool> KeyEventProcSingle(System.Windows.Input.KeyEventArgs e)
        {
            Key nowKey = e.Key;
            bool ctrlRKey = (Keyboard.GetKeyStates(Key.RightCtrl) & KeyStates.Down) == KeyStates.Down;
            bool ctrlLKey = (Keyboard.GetKeyStates(Key.LeftCtrl) & KeyStates.Down) == KeyStates.Down;
            bool rightShiftKey = (Keyboard.GetKeyStates(Key.RightShift) & KeyStates.Down) == KeyStates.Down;
            if (this.IsCtrlReverse)
            {
                bool wk = ctrlRKey;
                ctrlRKey = ctrlLKey;
                ctrlLKey = wk;
            }
            switch (nowKey)
            {

                // Backspace snaps back to the strip step, so frame 95 with step 30 goes to 90.
                case System.Windows.Input.Key.Back:
                    await this.DrawPreviewAsync(this.NowDispPreviewFrameNum / this.scroll_skip_frame * this.scroll_skip_frame);
                    break;
                // [ and ] set the selected trim's Start and End to the shown frame.
                case System.Windows.Input.Key.OemOpenBrackets:
                    this.KeyProcTrimTopMove();
                    break;
                case System.Windows.Input.Key.OemCloseBrackets:
                    this.KeyProcTrimEndMove();
                    break;
                // Numpad keys: a positive return is a new step taken from Right Ctrl, which is
                // stored and shown in the debug list.
                case System.Windows.Input.Key.NumPad0:
                    {
                        int lockedNum = await this.NumKeyProc(ctrlRKey, ctrlLKey, "Num0:", this.Num0_frame, this.Num0_lock);
                        if (lockedNum > 0)
                        {
                            this.Num0_frame = lockedNum;
                            this.SoundPlayAsync();
                            this.DebugInfoUpdate();
                        }
                    }
                    break;
                case System.Windows.Input.Key.NumPad1:
                    {
                        int lockedNum = await this.NumKeyProc(ctrlRKey, ctrlLKey, "Num1:", this.Num1_frame, this.Num1_lock);
                        if (lockedNum > 0)
                        {
                            this.Num1_frame = lockedNum;
                            this.SoundPlayAsync();
                            this.DebugInfoUpdate();
                        }
                    }
                    break;
                case System.Windows.Input.Key.NumPad2:
                    {
                        int lockedNum = await this.NumKeyProc(ctrlRKey, ctrlLKey, "Num2:", this.Num2_frame, this.Num2_lock);
                        if (lockedNum > 0)
                        {
                            this.Num2_frame = lockedNum;
                            this.SoundPlayAsync();
                            this.DebugInfoUpdate();
                        }
                    }
                    break;
                case System.Windows.Input.Key.NumPad3:
                    {
                        int lockedNum = await this.NumKeyProc(ctrlRKey, ctrlLKey, "Num3:", this.Num3_frame, this.Num3_lock);
                        if (lockedNum > 0)
                        {
                            this.Num3_frame = lockedNum;
                            this.SoundPlayAsync();
                            this.DebugInfoUpdate();
                        }
                    }
                    break;
                case System.Windows.Input.Key.NumPad4:
                    {
                        int lockedNum = await this.NumKeyProc(ctrlRKey, ctrlLKey, "Num4:", this.Num4_frame, this.Num4_lock);
                        if (lockedNum > 0)
                        {
                            this.Num4_frame = lockedNum;
                            this.SoundPlayAsync();
                            this.DebugInfoUpdate();
                        }
                    }
                    break;
                case System.Windows.Input.Key.NumPad5:
                    {
                        int lockedNum = await this.NumKeyProc(ctrlRKey, ctrlLKey, "Num5:", this.Num5_frame, this.Num5_lock);
                        if (lockedNum > 0)
                        {
                            this.Num5_frame = lockedNum;
                            this.SoundPlayAsync();
                            this.DebugInfoUpdate();
                        }
                    }
                    break;
                case System.Windows.Input.Key.NumPad6:
                    {
                        int lockedNum = await this.NumKeyProc(ctrlRKey, ctrlLKey, "Num6:", this.Num6_frame, this.Num6_lock);
                        if (lockedNum > 0)
                        {
                            this.Num6_frame = lockedNum;
                            this.SoundPlayAsync();
                            this.DebugInfoUpdate();
                        }
                    }
                    break;
                case System.Windows.Input.Key.NumPad7:
                    {
                        int lockedNum = await this.NumKeyProc(ctrlRKey, ctrlLKey, "Num7:", this.Num7_frame, this.Num7_lock);
                        if (lockedNum > 0)
                        {
                            this.Num7_frame = lockedNum;
                            this.SoundPlayAsync();
                            this.DebugInfoUpdate();
                        }
                    }
                    break;
                case System.Windows.Input.Key.NumPad8:
                    {
                        int lockedNum = await this.NumKeyProc(ctrlRKey, ctrlLKey, "Num8:", this.Num8_frame, this.Num8_lock);
                        if (lockedNum > 0)
                        {
                            this.Num8_frame = lockedNum;
                            this.SoundPlayAsync();
                            this.DebugInfoUpdate();
                        }
                    }
                    break;
                case System.Windows.Input.Key.NumPad9:
                    {
                        int lockedNum = await this.NumKeyProc(ctrlRKey, ctrlLKey, "Num9:", this.Num9_frame, this.Num9_lock);
                        if (lockedNum > 0)
                        {
                            this.Num9_frame = lockedNum;
                            this.SoundPlayAsync();
                            this.DebugInfoUpdate();
                        }
                    }
                    break;
                // Insert and Delete refresh bars, strip, totals and colours only when the edit
                // reports success.
                case System.Windows.Input.Key.Insert:
                    {
                        if (this.TrimInsert())
                        {
                            this.UpdateSliderImage();
                            this.IsScrollReset = true;
                            this.UpdateThumb();
                            this.TrimInfoUpdate();
                            this.PreviewTrimColorUpdate(this.trimList, this.trimList[this.TrimListBox.SelectedIndex], this.NowDispPreviewFrameNum, this.SliderFrameCount, this.SliderFrameToTime, this.PreviewGrid);
                        }
                    }
                    break;
                case System.Windows.Input.Key.Delete:
                    {
                        if (this.TrimDel())
                        {
                            this.UpdateSliderImage();
                            this.IsScrollReset = true;
                            this.UpdateThumb();
                            this.TrimInfoUpdate();
                            this.PreviewTrimColorUpdate(this.trimList, this.trimList[this.TrimListBox.SelectedIndex], this.NowDispPreviewFrameNum, this.SliderFrameCount, this.SliderFrameToTime, this.PreviewGrid);
                        }
                    }
                    break;
                case System.Windows.Input.Key.A:
                    this.SetActiveTrimRangeFromNum(this.NowDispPreviewFrameNum);
                    break;
                case Key.D:
                    this.DebugInfoChange();
                    break;
                // F cycles label modes 0..3, with the mask keeping two bits, and rebuilds the
                // strip.
                case System.Windows.Input.Key.F:
                    this.ThumbTimeMode = ((this.ThumbTimeMode + 1) & 0x0003);
                    this.WriteFrameInfo("Thumb code change : " + this.ThumbTimeMode.ToString(), Brushes.Blue);
                    this.IsScrollReset = true;
                    this.UpdateThumb();
                    break;
                case Key.I:
                    this.CmInfoChange();
                    break;
                // Image keys: O and P save PNG at 1280x720 and 1920x1080, H and J save JPEG at
                // those sizes, and V saves PNG at the decoded size.
                case System.Windows.Input.Key.J:
                    this.ImgSave(".jpg", true, true);
                    break;
                case System.Windows.Input.Key.H:
                    this.ImgSave(".jpg", true, false);
                    break;
                // M switches the neighbour panel between 4 and 8 frames on each side and redraws
                // it.
                case System.Windows.Input.Key.M:
                    this.IsNearPanelMin = !this.IsNearPanelMin;
                    String nearFramesStr = this.IsNearPanelMin ? "4 Frame" : "8 Frame";
                    this.WriteFrameInfo("NearPanelFrame : " + nearFramesStr, Brushes.Blue);
                    this.ScrollSizeChange();
                    this.NearFrameUpdate(this.NowDispPreviewFrameNum, IsBeep);
                    break;
                // N cycles panel modes 0..7. Size, strip step and layout are recomputed before the
                // strip rebuild, and the panel is hidden in modes 0 and 4.
                case System.Windows.Input.Key.N:
                    this.NearPanelMode = ((this.NearPanelMode + 1) & 0x0007);
                    this.IsScrollReset = true;
                    this.NearPanelSizeUpdate();
                    this.CMInfoSizeUpdate();
                    this.PreviewSizeUpdate();
                    this.scrollPanelSizeChange = true; //サムネ更新時サイズ設定
                    this.UpdateThumb();
                    this.NearPanelThumb.Visibility = ((this.NearPanelMode != 0) && (this.NearPanelMode != 4))? Visibility.Visible : Visibility.Hidden;
                    this.WriteFrameInfo("NearPanelMode : " + this.NearPanelMode.ToString()+"("+this.scroll_skip_frame.ToString()+"f)", Brushes.Blue);
                    break;
                case System.Windows.Input.Key.O:
                    this.ImgSave(".png", true, false);
                    break;
                case System.Windows.Input.Key.P:
                    this.ImgSave(".png", true, true);
                    break;
                case System.Windows.Input.Key.V:
                    this.ImgSave(".png", false, false);
                    break;
                // Saving needs either Ctrl key held with S.
                case System.Windows.Input.Key.S: //avs save
                    if (ctrlLKey | ctrlRKey)
                    {
                        this.ViewerTrimAvsSave();
                    }
                    break;
                case System.Windows.Input.Key.T:
                    this.KeyEventScrollDispChange();
                    break;
                // F1..F8 step -4..-1 and +1..+4 frames, scaled by the Ctrl multipliers.
                case System.Windows.Input.Key.F1:
                    await this.PreviewMove(-4);
                    break;
                case System.Windows.Input.Key.F2:
                    await this.PreviewMove(-3);
                    break;
                case System.Windows.Input.Key.F3:
                    await this.PreviewMove(-2);
                    break;
                case System.Windows.Input.Key.F4:
                    await this.PreviewMove(-1);
                    break;
                case System.Windows.Input.Key.F5:
                    await this.PreviewMove(1);
                    break;
                case System.Windows.Input.Key.F6:
                    await this.PreviewMove(2);
                    break;
                case System.Windows.Input.Key.F7:
                    await this.PreviewMove(3);
                    break;
                case System.Windows.Input.Key.F8:
                    await this.PreviewMove(4);
                    break;
                case Key.Up:
                    {
                        // Right Shift alone selects the previous trim without moving the frame.
                        // Right Ctrl selects it and jumps to its Start, which is refused at the
                        // first trim. Otherwise the preview moves by ArrowKeyUNum.
                        // ForceSameDispNoPreviewUpdate lets the draw run even when the frame does
                        // not change.
                        this.ForceSameDispNoPreviewUpdate = true;
                        if(rightShiftKey && !ctrlRKey)
                        {
                            this.WriteFrameInfo("前のTrimListへ移動(表示フレーム追従無し)", Brushes.Black);
                            this.IsKeyProc = true;
                            this.TrimListChangeAsync(-1, false);
                            this.IsKeyProc = false;
                            this.IsScrollReset = true;
                            this.UpdateThumb();
                            this.PreviewTrimColorUpdate(this.trimList, this.trimList[this.TrimListBox.SelectedIndex], this.NowDispPreviewFrameNum, this.SliderFrameCount, this.SliderFrameToTime, this.PreviewGrid);
                            this.TrimInfoUpdate();
                        }
                        else if(ctrlRKey)
                        {
                            this.WriteFrameInfo("前のTrimListへ移動", Brushes.Black);
                            if (this.TrimListBox.SelectedIndex == 0)
                            {
                                this.WriteFrameInfo("先頭Trimが選択されています", Brushes.Red);
                                this.SoundPlayAsync();
                            }
                            else
                            {
                                this.IsKeyProc = true;
                                this.TrimListChangeAsync(-1, true);
                                this.IsKeyProc = false;
                                this.TrimInfoUpdate();
                            }
                        }
                        else
                        {
                            await this.PreviewMove(this.ArrowKeyUNum);
                        }
                    }
                    break;
                case Key.Down:
                    {
                        // Down mirrors Up, using the next trim and ArrowKeyDNum.
                        this.ForceSameDispNoPreviewUpdate = true;
                        if (rightShiftKey && !ctrlRKey)
                        {
                            this.WriteFrameInfo("次のTrimListへ移動(表示フレーム追従無し)", Brushes.Black);
                            this.IsKeyProc = true;
                            this.TrimListChangeAsync(1, false);
                            this.IsKeyProc = false;
                            this.IsScrollReset = true;
                            this.UpdateThumb();
                            this.PreviewTrimColorUpdate(this.trimList, this.trimList[this.TrimListBox.SelectedIndex], this.NowDispPreviewFrameNum, this.SliderFrameCount, this.SliderFrameToTime, this.PreviewGrid);
                            this.TrimInfoUpdate();
                        }
                        else if (ctrlRKey)
                        {
                            this.WriteFrameInfo("次のTrimListへ移動", Brushes.Black);
                            if (this.TrimListBox.SelectedIndex == this.TrimListBox.Items.Count - 1)
                            {
                                this.WriteFrameInfo("最終Trimが選択されています", Brushes.Red);
                                this.SoundPlayAsync();
                            }
                            else
                            {
                                this.IsKeyProc = true;
                                this.TrimListChangeAsync(1, true);
                                this.IsKeyProc = false;
                                this.TrimInfoUpdate();
                            }
                        }
                        else
                        {
                            await this.PreviewMove(this.ArrowKeyDNum);
                        }
                    }
                    break;
                case Key.Left:
                    // Right Shift alone jumps to the previous or next CM entry, and Right Ctrl
                    // also selects the trim containing it. Both shortcuts need CM entries, or a
                    // message is shown. They also need the CM list shown; otherwise the key moves
                    // by the arrow step.
                    if (((ctrlRKey | rightShiftKey) && cmInfoList.Count == 0))
                    {
                        this.WriteFrameInfo("CM解析詳細情報がありません", Brushes.Red);
                    }
                    else
                    {
                        if (this.IsInfoDisp && rightShiftKey && !ctrlRKey)
                        {
                            this.WriteFrameInfo("前のCM解析情報へ移動(TrimList追従無し)", Brushes.Black);
                            int set_frame_prev = this.SetPrevCmInfo();
                            await this.DrawPreviewAsync(set_frame_prev);
                        }
                        else if (this.IsInfoDisp && ctrlRKey)
                        {
                            this.WriteFrameInfo("前のCM解析情報へ移動(TrimList追従)", Brushes.Black);
                            int set_frame_prev = this.SetPrevCmInfo();
                            this.IsKeyProc = true;
                            this.SetActiveTrimRangeFromNum(set_frame_prev);
                            this.IsKeyProc = false;
                            this.ForceSameDispNoPreviewUpdate = true;
                            await this.DrawPreviewAsync(set_frame_prev);
                        }
                        else
                        {
                            await this.PreviewMove(this.ArrowKeyLNum);
                        }
                    }
                    break;
                case Key.Right:
                    if ((ctrlRKey | rightShiftKey) && cmInfoList.Count == 0)
                    {
                        this.WriteFrameInfo("CM解析詳細情報がありません", Brushes.Red);
                    }
                    else
                    {
                        if (this.IsInfoDisp && rightShiftKey && !ctrlRKey)
                        {
                            this.WriteFrameInfo("次のCM解析情報へ移動(TrimList追従無し)", Brushes.Black);
                            int set_frame_next = this.SetNextCmInfo();
                            await this.DrawPreviewAsync(set_frame_next);
                        }
                        else if (this.IsInfoDisp && ctrlRKey)
                        {
                            this.WriteFrameInfo("次のCM解析情報へ移動(TrimList追従)", Brushes.Black);
                            int set_frame_next = this.SetNextCmInfo();
                            this.IsKeyProc = true;
                            this.SetActiveTrimRangeFromNum(set_frame_next);
                            this.IsKeyProc = false;
                            this.ForceSameDispNoPreviewUpdate = true;
                            
                            await this.DrawPreviewAsync(set_frame_next);
                        }
                        else
                        {
                            await this.PreviewMove(this.ArrowKeyRNum);
                        }
                    }
                    break;
                case System.Windows.Input.Key.Home:
                    // Home and End go to the selected trim's Start and End. With Right Ctrl they
                    // go to frame 0, or to _jumpFramEnd, which stops before frames that failed to
                    // read.
                    if (!ctrlRKey)
                    {
                        this.PreviewTrimTopAsync();
                    }
                    else
                    {
                        this.PreviewJumpAsync(0);
                        this.WriteFrameInfo("開始フレームへ移動", Brushes.Black);
                    }
                    break;
                case System.Windows.Input.Key.End:
                    if (!ctrlRKey)
                    {
                        this.PreviewTrimEndAsync();
                    }
                    else
                    {
                        this.PreviewJumpAsync(this._jumpFramEnd);
                        this.WriteFrameInfo("終端へ移動(エラーフレーム除く): " + this._jumpFramEnd.ToString(), Brushes.Black);
                    }
                    break;
                case System.Windows.Input.Key.PageUp:
                    await this.PreviewMove(this.PageUpNum);
                    break;
                case System.Windows.Input.Key.PageDown:
                    await this.PreviewMove(this.PageDownNum);
                    break;
                case System.Windows.Input.Key.Enter:
                case System.Windows.Input.Key.Space:
                    this.PreviewStartPauseThumb();
                    break;
                case System.Windows.Input.Key.Subtract:
                    // Numpad minus and plus step PreviewSizeMode within 0..5.
                    if (this.PreviewSizeMode > 0) this.PreviewSizeMode--;
                    this.PreviewSizeUpdate();
                    break;
                case System.Windows.Input.Key.Add:
                    if (this.PreviewSizeMode < 5) this.PreviewSizeMode++;
                    this.PreviewSizeUpdate();
                    break;
                case System.Windows.Input.Key.Escape:
                    this.Close();
                    break;
                default:
                    break;
            }
            return true; //Viewerの場合は常にtrue
        }

        /// <summary>
        /// Whether the thumbnail strip is shown; the T key toggles it.
        /// </summary>
        public bool IsScrollDisp { get; set; }
        /// <summary>
        /// Whether the CM list is shown; the Left/Right CM shortcuts need it.
        /// </summary>
        public bool IsInfoDisp { get; set; }
        /// <summary>
        /// Strip centre x in pixels and the strip cell count, both set by GetThumbCenter.
        /// </summary>
        private int scrollCenterPos;
        private int scrollFrameDispCount;
        private Int32 scroll_panel_height = SCROLL_FRAME_IMAGE_TOP + SCROLL_FRAME_IMAGE_HEIGHT_DEF + SCROLL_FRAME_TIME_HEIGHT;//126
        private Int32 scroll_frame_image_width = SCROLL_FRAME_IMAGE_WIDTH_DEF; //176
        private Int32 scroll_frame_image_height = SCROLL_FRAME_IMAGE_HEIGHT_DEF; //99
        private Int32 scroll_frame_disp_width = SCROLL_FRAME_IMAGE_WIDTH_DEF + 2;//178
        /// <summary>
        /// Frames between strip cells: 30, or 15 in panel modes 4 and above.
        /// </summary>
        private Int32 scroll_skip_frame = SCROLL_SKIP_FRAME;
        /// <summary>
        /// Forces UpdateScrollThumb to rebuild the strip image even when its first frame has not
        /// changed.
        /// </summary>
        private bool IsScrollReset = true;
        /// <summary>
        /// True while UpdateThumb runs; DrawPreviewAsync parks requests during that time.
        /// </summary>
        private bool IsScrollUpdateNowFlag = false;
        /// <summary>
        /// First frame of the built strip image. Together with the image and its visible offset, it
        /// lets GetThumbnailFrame map clicks to frames.
        /// </summary>
        private int oldScrollTopFrame;
        private Mat? oldScrollImage;
        private int oldScrollDispPosX;
        /// <summary>
        /// Visible strip width, set from the grid width by GetThumbCenter.
        /// </summary>
        private double scrollPanelWidth = 796;
        /// <summary>
        /// When true, UpdateThumb first recentres the strip markers and the neighbour panel.
        /// </summary>
        private bool scrollPanelSizeChange = true;

        /// <summary>
        /// Derives the strip width (grid width - 2), the cell count (cells that fit, plus 3) and
        /// the centre. Example: a width of 998 with 178-pixel cells gives 5 + 3 = 8 cells and a
        /// centre of 499.
        /// </summary>
        private int GetThumbCenter()
        {
            this.scrollPanelWidth = this.ThumbScrollImage.Width = this.PreviewGrid.ActualWidth - 2;
            this.scrollFrameDispCount = (int)(this.scrollPanelWidth / this.scroll_frame_disp_width) + 3;
            this.scrollCenterPos = (int)this.scrollPanelWidth / 2;
            return this.scrollCenterPos;
        }

        private int scrollCenterLeft;
        /// <summary>
        /// Places the centre border and the current-position marker on the centre cell and
        /// recentres the neighbour panel. Example: centre 499 with 178-pixel cells puts the cell's
        /// left edge at 410.
        /// </summary>
        private void ScrollSizeChange()
        {
            this.scrollPanelSizeChange = false; //サムネ更新時サイズ設定
            this.scrollCenterLeft = this.GetThumbCenter() - (this.scroll_frame_disp_width / 2);
            Canvas.SetLeft(this.ThumbCenterBorder, this.scrollCenterLeft - 1); //Border 左のBolder分さらにずらすと良い
            Canvas.SetLeft(this.ThumbNowPositionRect, this.scrollCenterLeft);
            this.NearPanelSetCenter(this.scrollCenterPos);
            this.ThumbCenterBorder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Colours the frame counter, time text and preview background by where the shown frame
        /// lies. Inside the selected trim it uses End colours when that trim is last (No equals the
        /// count) and Select colours otherwise, with distinct start and end frames. Outside it, a
        /// frame in another trim gets Other colours and any other frame gets the window's colours.
        /// Brushes change only when the counter's foreground differs.
        /// </summary>
        private void PreviewTrimColorUpdate(ObservableCollection<TrimRange> otr, TrimRange tr, int nowFrameNo, TextBlock sFrameCnt, TextBlock sFrameTime, Grid pg)
        {
            this.UpdateSliderImage(); //表示のみ更新
            if (this.IsRange(nowFrameNo, tr.Start, tr.End))
            {
                System.Windows.Media.Brush defFontCol = this.FontColorSelectTrimF;
                System.Windows.Media.Brush defBGCol = this.BgColorSelectTrimF;


                if (tr.No == otr.Count)
                {
                    if (nowFrameNo == tr.Start)
                    {
                        defFontCol = this.FontColorEndTrimS;
                        defBGCol = this.BgColorEndTrimS;
                    }
                    else if (nowFrameNo == tr.End)
                    {
                        defFontCol = this.FontColorEndTrimE;
                        defBGCol = this.BgColorEndTrimE;
                    }
                    else 
                    {
                        defFontCol = this.FontColorEndTrimF;
                        defBGCol = this.BgColorEndTrimF;
                    }
                }
                else
                {
                    if (nowFrameNo == tr.Start)
                    {
                        defFontCol = this.FontColorSelectTrimS;
                        defBGCol = this.BgColorSelectTrimS;
                    }
                    else if (nowFrameNo == tr.End)
                    {
                        defFontCol = this.FontColorSelectTrimE;
                        defBGCol = this.BgColorSelectTrimE;
                    }
                 
                }
                if (defFontCol != sFrameCnt.Foreground)
                {
                    sFrameCnt.Foreground = defFontCol;
                    sFrameTime.Foreground = defFontCol;
                    pg.Background = defBGCol;
                    
                }
            }
            else
            {
                int maxNo = otr.Count;
                foreach (TrimRange dtr in otr)
                {
                    int conNo = this.ConvertRangeInt(dtr.No, 1, maxNo);
                    if(conNo == tr.No) continue;
                    if (this.IsRange(nowFrameNo, dtr.Start, dtr.End))
                    {
                        if (sFrameCnt.Foreground != (this.FontColorOtherTrimF))
                        {
                            sFrameCnt.Foreground = this.FontColorOtherTrimF;
                            sFrameTime.Foreground = this.FontColorOtherTrimF;
                            pg.Background = this.BgColorOtherTrimF;
                        }
                        return;
                    }
                }
                if (sFrameCnt.Foreground != Brushes.Black)
                {
                    sFrameCnt.Foreground = this.Foreground;
                    sFrameTime.Foreground = this.Foreground;
                    pg.Background = this.Background;
                }
            }
        }

        /// <summary>
        /// Composes the strip in oldScrollImage, one cell per scroll_skip_frame frames, then shows
        /// the part centred on the current frame. Example with 8 cells, step 30 and frame 1000: the
        /// current cell is 990 and the first cell is 990 - 3 * 30 = 900, so the cells cover
        /// 900..1110. The image is rebuilt only on a reset, a new first frame or a missing image;
        /// otherwise only the visible window shifts.
        /// </summary>
        private void UpdateScrollThumb()
        {
            if (this.scrollPanelWidth < this.scroll_frame_disp_width)
            {
                return;
            }
            int scrollImgWidth = this.scrollFrameDispCount * this.scroll_frame_disp_width;
            int nowFrameNum = this.NowDispPreviewFrameNum % scroll_skip_frame;
            int nowFrameNumSkip = this.NowDispPreviewFrameNum - nowFrameNum;
            int scollTopFrame = nowFrameNumSkip - ((this.scrollFrameDispCount / 2 - 1) * scroll_skip_frame);
            
            // IsScrollReset forces a rebuild after trim edits, resizes and mode changes. It is
            // cleared before drawing starts.
            if (this.IsScrollReset || (this.oldScrollTopFrame != scollTopFrame) || (this.oldScrollImage == null))
            {
                this.IsScrollReset = false;
                //画像更新
                this.oldScrollTopFrame = scollTopFrame;
                if (this.oldScrollImage != null) this.oldScrollImage.Dispose();
                // Gray background; cells for negative frames stay gray.
                this.oldScrollImage = new Mat(this.scroll_panel_height, scrollImgWidth, MatType.CV_8UC3, new Scalar(127, 127, 127));
                for (int sfrom = 0; sfrom < this.scrollFrameDispCount; sfrom++)
                {
                    int dispFrame = scollTopFrame + (scroll_skip_frame * sfrom);
                    if(dispFrame >=0 )
                    {
                        Mat? dispMat = null;
                        // Cache lookup by the cell's first frame.
                        ThumbBuffer? tbuffer = this.TBufferCheck(dispFrame, this.tbuff);
                        if (tbuffer != null)
                        {
                            dispMat = tbuffer.ThumbImg;
                        }

                        // Each trim overlapping the cell's frames gets a bar in the top band and
                        // in the label band, in one colour for the selected trim and another for
                        // the rest. A trim starting mid-cell offsets the bar: start 915 in cell
                        // 900 with 178-pixel cells gives (15 * 178) / 30 = 89 pixels, truncated by
                        // integer arithmetic.
                        int dispFrameEnd = dispFrame + scroll_skip_frame-1;
                        for(int i=0;i<this.trimList.Count;i++)
                        {
                            TrimRange tr = this.trimList[i];
                            if (dispFrame <= tr.End && dispFrameEnd >= tr.Start)
                            {
                                //trim内
                                double st = 0;
                                if(dispFrame < tr.Start)
                                {
                                    st = (tr.Start - dispFrame) * this.scroll_frame_disp_width / scroll_skip_frame;
                                }
                                double to = sfrom * this.scroll_frame_disp_width + st;
                                double ln = this.scroll_frame_disp_width - st;
                                // A trim ending inside the cell shortens the bar to its end. The
                                // length is clamped between one frame's share of the cell minus 1
                                // and a full cell minus 1.
                                if (dispFrameEnd >= tr.End)
                                {
                                    ln = this.ConvertRangeDouble((tr.End - dispFrame + 1) * this.scroll_frame_disp_width / scroll_skip_frame - st, this.scroll_frame_disp_width / scroll_skip_frame - 1, this.scroll_frame_disp_width-1);
                                }
                                OpenCvSharp.Rect ert = new OpenCvSharp.Rect((int)to, 0,(int) ln, SCROLL_FRAME_IMAGE_TOP);
                                if (i == this.TrimListBox.SelectedIndex)
                                {
                                    Cv2.Rectangle(this.oldScrollImage, ert, new OpenCvSharp.Scalar(255, 153, 153), -1);
                                    ert.Top = this.scroll_frame_image_height + SCROLL_FRAME_IMAGE_TOP;
                                    ert.Height = this.scroll_panel_height - ert.Top;
                                    Cv2.Rectangle(this.oldScrollImage, ert, new OpenCvSharp.Scalar(255, 153, 153), -1);
                                }
                                else
                                {
                                    Cv2.Rectangle(this.oldScrollImage, ert, new OpenCvSharp.Scalar(116, 175, 130), -1);
                                    ert.Top = this.scroll_frame_image_height + SCROLL_FRAME_IMAGE_TOP;
                                    ert.Height = this.scroll_panel_height - ert.Top;
                                    Cv2.Rectangle(this.oldScrollImage, ert, new OpenCvSharp.Scalar(116, 175, 130), -1);
                                }

                            }
                        }
                        // Cell image area below the trim band. A cached thumbnail is copied in;
                        // otherwise GetFrameToThumb decodes the frame and writes it in place.
                        OpenCvSharp.Rect rc = new OpenCvSharp.Rect(sfrom * this.scroll_frame_disp_width, SCROLL_FRAME_IMAGE_TOP, this.scroll_frame_image_width, this.scroll_frame_image_height);
                        if (tbuffer != null)
                        {
                            if (tbuffer.ThumbImg != null)
                            {
                                //変換不要
                                this.oldScrollImage[rc] = dispMat;

                                // Label modes: 1 draws the time, 2 the frame number and any other
                                // non-zero value both, drawn near the bottom of the cell.
                                if (this.ThumbTimeMode > 0)
                                {
                                    String timeStrings = "";
                                    switch (ThumbTimeMode)
                                    {
                                        case 1:
                                            timeStrings = tbuffer.TimeString;
                                            break;
                                        case 2:
                                            timeStrings = tbuffer.FrameNo.ToString();
                                            break;
                                        default:
                                            timeStrings = tbuffer.TimeString + "[" + tbuffer.FrameNo.ToString() + "]";
                                            break;
                                    }
                                    Cv2.PutText(this.oldScrollImage, timeStrings, new OpenCvSharp.Point(rc.Left + 4, this.scroll_panel_height - 4), HersheyFonts.HersheyPlain, 1, new Scalar(0, 0, 0), 1, LineTypes.Link4);
                                }
                            }
                        }
                        else if (this.ThumbTimeMode > 0)
                        {
                            Mat newMat = this.GetFrameToThumb(dispFrame, this.vCapture, this.scroll_frame_image_width, this.scroll_frame_image_height, rc, this.oldScrollImage, IsBeep);
                            String timeStrings;
                            // The decoded Mat is added to the cache only when the cache already
                            // holds entries, and is disposed otherwise.
                            if (this.tbuff.Count != 0)
                            {
                                tbuffer = this.TBufferThumbAdd(dispFrame, newMat, this.tbuff, this.IsTBufferForward, this._mov_fps, this.ThumbBufferMax);
                                switch (ThumbTimeMode)
                                {
                                    case 1:
                                        timeStrings = tbuffer.TimeString;
                                        break;
                                    case 2:
                                        timeStrings = tbuffer.FrameNo.ToString();
                                        break;
                                    default:
                                        timeStrings = tbuffer.TimeString + "[" + tbuffer.FrameNo.ToString() + "]";
                                        break;
                                }
                            }
                            else
                            {
                                timeStrings = GetFrameToTimeSpanString(dispFrame,this._mov_fps);
                                newMat?.Dispose();
                            }
                            Cv2.PutText(this.oldScrollImage, timeStrings, new OpenCvSharp.Point(rc.Left + 4, this.scroll_panel_height - 4), HersheyFonts.HersheyPlain, 1, new Scalar(0, 0, 0),1, LineTypes.Link4);
                        }
                        else
                        {
                            Mat newMat = this.GetFrameToThumb(dispFrame, this.vCapture, this.scroll_frame_image_width, this.scroll_frame_image_height, rc, this.oldScrollImage, IsBeep);
                            if (this.tbuff.Count != 0)
                            {
                                tbuffer = this.TBufferThumbAdd(dispFrame, newMat, this.tbuff, this.IsTBufferForward, this._mov_fps, this.ThumbBufferMax);
                            }
                            else newMat?.Dispose();
                        }
                        // Closing stops the loop early, and the remaining cells stay gray.
                        if (this.IsCloseFlag)
                        {
                            break;
                        }
                    }
                }
            }
            //表示値を指定
            double dp = (nowFrameNum * this.scroll_frame_disp_width / scroll_skip_frame);
            // Scroll offset is the current cell's offset, minus the centre cell's left edge, plus
            // the fraction into that cell. Continuing the example: (990 - 900) / 30 * 178 = 534,
            // the fraction is 10 * 178 / 30 = 59 and the left edge is 410, so the window starts at
            // 183.
            dp = ConvertRangeDouble(dp, 0, this.scroll_frame_disp_width);
            double oscroll_dps = ((nowFrameNumSkip - scollTopFrame) / this.scroll_skip_frame * this.scroll_frame_disp_width) - scrollCenterLeft + dp;
            int scrollDispX;
            // Negative offsets are clamped to 0. The value is stored for mouse hit-testing in
            // GetThumbnailFrame.
            if(oscroll_dps >= 0)
            {
                scrollDispX  = this.oldScrollDispPosX = (int)oscroll_dps;
            }
            else
            {
                scrollDispX = this.oldScrollDispPosX = 0;
            }
            int x = scrollDispX;
            // w is an end column for SubMat, not a width. The window runs from x to x + panel
            // width, at least one cell long and ending no later than the image width.
            int w = (int)(ConvertRangeDouble(x + (int)this.scrollPanelWidth, x + scroll_frame_disp_width, scrollImgWidth));
            using var bitSrc = this.oldScrollImage.SubMat(0, this.scroll_panel_height, x, w).ToBitmap();
            IntPtr intPtr = bitSrc.GetHbitmap();
            try
            {
                ThumbScrollImage.Source = Imaging.CreateBitmapSourceFromHBitmap(intPtr,
                                                                IntPtr.Zero,
                                                                Int32Rect.Empty,
                                                                BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(intPtr);
            }
        }
        /// <summary>
        /// Refreshes the strip, neighbour panel, CM selection and debug list. It returns false
        /// without work during key processing, initialisation, closing, any draw or fetch, and
        /// while Left Shift is held. In that last case it sets IsLeftShiftKeyDown so key-up redraws
        /// later. NowSetPreviewDraw is held throughout, so preview draws park instead of seeking.
        /// </summary>
        private bool UpdateThumb()
        {
            if (this.IsKeyProc)
            {
                return false;
            }
            if (this.IsInitFlag || this.IsScrollUpdateNowFlag || IsCloseFlag || IsDrawPreview || IsNowGetFrameThumb || NowSetPreviewDraw)
            {
                return false;
            }
            if ((Keyboard.GetKeyStates(Key.LeftShift) & KeyStates.Down) == KeyStates.Down)
            {
                this.IsLeftShiftKeyDown = true;
                return false;
            }
            this.IsLeftShiftKeyDown = false;
            this.IsScrollUpdateNowFlag = true;
            this.NowSetPreviewDraw = true; //描画中ならシークしないようにロック
            if (this.scrollPanelSizeChange) //サムネの描画サイズ設定
            {
                this.ScrollSizeChange();
            }
            if (this.IsScrollDisp)
            {
                this.UpdateScrollThumb();
            }
            if (this.NearPanelMode != 0 && this.NearPanelMode != 4)
            {
                this.NearFrameUpdate(this.NowDispPreviewFrameNum, IsBeep);
            }
            this.NowSetPreviewDraw = false;
            this.IsScrollUpdateNowFlag = false;
            this.SetCmInfoSelectNum(this.NowDispPreviewFrameNum);
            this.DebugInfoUpdate();
            return true;
        }
        /// <summary>
        /// NearPanelにセットするImageのサイズを変更する
        /// </summary>
        private void NearPanelSizeUpdate()
        {
            // Sets the strip step by mode (30 below mode 4, otherwise 15). The marker width is one
            // frame's share of a cell minus 3, at least 1: 176 / 30 - 3 = 2 and 176 / 15 - 3 = 8.
            // It sizes all 17 panel images by mode. Other modes hide the canvas, which
            // NearPanelSetCenter shows again.
            int w = this.scroll_frame_image_width;
            int h = this.scroll_frame_image_height;
            if (this.NearPanelMode < 4) this.scroll_skip_frame = SCROLL_SKIP_FRAME;
            else this.scroll_skip_frame = 15;
            int sliW = (this.scroll_frame_image_width / this.scroll_skip_frame) - 3;
            this.ThumbNowPositionRect.Width = sliW<1? 1: sliW;
            this.ThumbNowPositionRect.Height = this.scroll_frame_image_height - 4;
            switch (this.NearPanelMode)
            {
                case 1:
                    w = this.scroll_frame_image_width / 2;
                    h = this.scroll_frame_image_height / 2;
                    // goto case 3 reuses the shared sizing block with the reduced w and h.
                    goto case 3;
                case 2:
                    w = this.scroll_frame_image_width * 3 / 4;
                    h = this.scroll_frame_image_height * 3 / 4;
                    goto case 3;
                case 5:
                    w = this.scroll_frame_image_width / 2;
                    h = this.scroll_frame_image_height / 2;
                    goto case 3;
                case 6:
                    w = this.scroll_frame_image_width * 3 / 4;
                    h = this.scroll_frame_image_height * 3 / 4;
                    goto case 3;
                case 3:
                case 7:
                    //100% 16/9  176x99
                    SetNearSize(this.NearFramePad1, w, h);
                    SetNearSize(this.NearFramePad2, w, h);
                    SetNearSize(this.NearFramePad3, w, h);
                    SetNearSize(this.NearFramePad4, w, h);
                    SetNearSize(this.NearFrameF1, w, h);
                    SetNearSize(this.NearFrameF2, w, h);
                    SetNearSize(this.NearFrameF3, w, h);
                    SetNearSize(this.NearFrameF4, w, h);
                    SetNearSize(this.NearFrameCenter, w-2, h);
                    SetNearSize(this.NearFrameF5, w, h);
                    SetNearSize(this.NearFrameF6, w, h);
                    SetNearSize(this.NearFrameF7, w, h);
                    SetNearSize(this.NearFrameF8, w, h);
                    SetNearSize(this.NearFramePad5, w, h);
                    SetNearSize(this.NearFramePad6, w, h);
                    SetNearSize(this.NearFramePad7, w, h);
                    SetNearSize(this.NearFramePad8, w, h);
                    this.NearPanelThumb.Height = h + 4;
                    return;
                default:
                    this.NearPanelCanvas.Visibility = Visibility.Hidden;
                    return;
            }
        }
        /// <summary>
        /// NearPanelをセンターにもっていく
        /// </summary>
        /// <param name="nCenter"></param>
        private void NearPanelSetCenter(int nCenter)
        {

            // Places the panel so its centre image sits at nCenter, with eight cells of w + 2
            // pixels to its left. Example: w 88 and centre 499 give 499 - 44 - 720 = -265. It then
            // counts how many cells fit in the grid, adding 1 or 2 for the reduced sizes, and
            // hides outer cells when fewer fit.
            int w = 0;
            switch (this.NearPanelMode)
            {
                case 1:
                case 5:
                    w = this.scroll_frame_image_width / 2;
                    break;
                case 2:
                case 6:
                    w = this.scroll_frame_image_width * 3 / 4;
                    break;
                case 3:
                case 7:
                    w = this.scroll_frame_image_width;
                    break;
                default:
                    return;
            }
            int left = nCenter - (w / 2) - ((w + 2) * 8);
            Canvas.SetLeft(this.NearPanelThumb, left);
            this.NearPanelCanvas.Height = this.NearPanelThumb.Height + 4;
            int PanelCnt = (int)(this.PreviewGrid.ActualWidth - 2) / (w + 2);
            if (this.NearPanelMode == 1 || this.NearPanelMode == 5)
            {
                PanelCnt++;
            }
            else if (this.NearPanelMode == 2 || this.NearPanelMode == 6)
            {
                PanelCnt += 2;
            }
            // With fewer than 3 cells, every image and border is hidden and the method returns
            // before making the canvas visible.
            if (PanelCnt < 3)
            {
                this.NearFramePad1.Visibility = Visibility.Hidden;
                this.NearFramePad2.Visibility = Visibility.Hidden;
                this.NearFramePad3.Visibility = Visibility.Hidden;
                this.NearFramePad4.Visibility = Visibility.Hidden;
                this.NearFramePad5.Visibility = Visibility.Hidden;
                this.NearFramePad6.Visibility = Visibility.Hidden;
                this.NearFramePad7.Visibility = Visibility.Hidden;
                this.NearFramePad8.Visibility = Visibility.Hidden;
                this.NearBorderPad1.Visibility = Visibility.Hidden;
                this.NearBorderPad2.Visibility = Visibility.Hidden;
                this.NearBorderPad3.Visibility = Visibility.Hidden;
                this.NearBorderPad4.Visibility = Visibility.Hidden;
                this.NearBorderPad5.Visibility = Visibility.Hidden;
                this.NearBorderPad6.Visibility = Visibility.Hidden;
                this.NearBorderPad7.Visibility = Visibility.Hidden;
                this.NearBorderPad8.Visibility = Visibility.Hidden;
                this.NearFrameF1.Visibility = Visibility.Hidden;
                this.NearFrameF2.Visibility = Visibility.Hidden;
                this.NearFrameF3.Visibility = Visibility.Hidden;
                this.NearFrameF4.Visibility = Visibility.Hidden;
                this.NearFrameF5.Visibility = Visibility.Hidden;
                this.NearFrameF6.Visibility = Visibility.Hidden;
                this.NearFrameF7.Visibility = Visibility.Hidden;
                this.NearFrameF8.Visibility = Visibility.Hidden;
                this.NearBorderF1.Visibility = Visibility.Hidden;
                this.NearBorderF2.Visibility = Visibility.Hidden;
                this.NearBorderF3.Visibility = Visibility.Hidden;
                this.NearBorderF4.Visibility = Visibility.Hidden;
                this.NearBorderF5.Visibility = Visibility.Hidden;
                this.NearBorderF6.Visibility = Visibility.Hidden;
                this.NearBorderF7.Visibility = Visibility.Hidden;
                this.NearBorderF8.Visibility = Visibility.Hidden;
                this.NearFrameCenter.Visibility = Visibility.Hidden;
                this.NearBorderCenter.Visibility = Visibility.Hidden; //画像外の境界線表示制御
                return;
            }
            //Pad
            if (!this.IsNearPanelMin)
            {
                this.NearFramePad1.Visibility = Visibility.Visible;
                this.NearFramePad2.Visibility = Visibility.Visible;
                this.NearFramePad3.Visibility = Visibility.Visible;
                this.NearFramePad4.Visibility = Visibility.Visible;
                this.NearFramePad5.Visibility = Visibility.Visible;
                this.NearFramePad6.Visibility = Visibility.Visible;
                this.NearFramePad7.Visibility = Visibility.Visible;
                this.NearFramePad8.Visibility = Visibility.Visible;
                this.NearBorderPad1.Visibility = Visibility.Visible;
                this.NearBorderPad2.Visibility = Visibility.Visible;
                this.NearBorderPad3.Visibility = Visibility.Visible;
                this.NearBorderPad4.Visibility = Visibility.Visible;
                this.NearBorderPad5.Visibility = Visibility.Visible;
                this.NearBorderPad6.Visibility = Visibility.Visible;
                this.NearBorderPad7.Visibility = Visibility.Visible;
                this.NearBorderPad8.Visibility = Visibility.Visible;
            }
            else
            {
                this.NearFramePad1.Visibility = Visibility.Hidden;
                this.NearFramePad2.Visibility = Visibility.Hidden;
                this.NearFramePad3.Visibility = Visibility.Hidden;
                this.NearFramePad4.Visibility = Visibility.Hidden;
                this.NearFramePad5.Visibility = Visibility.Hidden;
                this.NearFramePad6.Visibility = Visibility.Hidden;
                this.NearFramePad7.Visibility = Visibility.Hidden;
                this.NearFramePad8.Visibility = Visibility.Hidden;
                this.NearBorderPad1.Visibility = Visibility.Hidden;
                this.NearBorderPad2.Visibility = Visibility.Hidden;
                this.NearBorderPad3.Visibility = Visibility.Hidden;
                this.NearBorderPad4.Visibility = Visibility.Hidden;
                this.NearBorderPad5.Visibility = Visibility.Hidden;
                this.NearBorderPad6.Visibility = Visibility.Hidden;
                this.NearBorderPad7.Visibility = Visibility.Hidden;
                this.NearBorderPad8.Visibility = Visibility.Hidden;
            }
            //表示部
            this.NearFrameF1.Visibility = Visibility.Visible;
            this.NearFrameF2.Visibility = Visibility.Visible;
            this.NearFrameF3.Visibility = Visibility.Visible;
            this.NearFrameF4.Visibility = Visibility.Visible;
            this.NearFrameF5.Visibility = Visibility.Visible;
            this.NearFrameF6.Visibility = Visibility.Visible;
            this.NearFrameF7.Visibility = Visibility.Visible;
            this.NearFrameF8.Visibility = Visibility.Visible;
            this.NearBorderF1.Visibility = Visibility.Visible;
            this.NearBorderF2.Visibility = Visibility.Visible;
            this.NearBorderF3.Visibility = Visibility.Visible;
            this.NearBorderF4.Visibility = Visibility.Visible;
            this.NearBorderF5.Visibility = Visibility.Visible;
            this.NearBorderF6.Visibility = Visibility.Visible;
            this.NearBorderF7.Visibility = Visibility.Visible;
            this.NearBorderF8.Visibility = Visibility.Visible;
            this.NearFrameCenter.Visibility = Visibility.Visible;
            this.NearBorderCenter.Visibility = Visibility.Visible; //画像外の境界線表示制御
            // Falling through, smaller counts run more cases and hide more cells; 11 hides only
            // the outermost pads and 12 or more hides nothing. In four-frame mode the cascade
            // stops at case 8, since the pads are already hidden.
            switch (PanelCnt)
            {
                case 3:
                    this.NearFrameF3.Visibility = Visibility.Hidden;
                    this.NearBorderF3.Visibility = Visibility.Hidden;
                    goto case 4;
                case 4:
                    this.NearFrameF7.Visibility = Visibility.Hidden;
                    this.NearBorderF7.Visibility = Visibility.Hidden;
                    goto case 5;
                case 5:
                    this.NearFrameF2.Visibility = Visibility.Hidden;
                    this.NearBorderF2.Visibility = Visibility.Hidden;
                    goto case 6;
                case 6:
                    this.NearFrameF8.Visibility = Visibility.Hidden;
                    this.NearBorderF8.Visibility = Visibility.Hidden;
                    goto case 7;
                case 7:
                    this.NearFrameF1.Visibility = Visibility.Hidden;
                    this.NearBorderF1.Visibility = Visibility.Hidden;
                    goto case 8;
                case 8:
                    if (this.IsNearPanelMin) break;
                    this.NearFramePad4.Visibility = Visibility.Hidden;
                    this.NearFramePad5.Visibility = Visibility.Hidden;
                    this.NearBorderPad4.Visibility = Visibility.Hidden;
                    this.NearBorderPad5.Visibility = Visibility.Hidden;
                    goto case 9;
                case 9:
                    if (this.IsNearPanelMin) break;
                    this.NearFramePad3.Visibility = Visibility.Hidden;
                    this.NearFramePad6.Visibility = Visibility.Hidden;
                    this.NearBorderPad3.Visibility = Visibility.Hidden;
                    this.NearBorderPad6.Visibility = Visibility.Hidden;
                    goto case 10;
                case 10:
                    if (this.IsNearPanelMin) break;
                    this.NearFramePad2.Visibility = Visibility.Hidden;
                    this.NearFramePad7.Visibility = Visibility.Hidden;
                    this.NearBorderPad2.Visibility = Visibility.Hidden;
                    this.NearBorderPad7.Visibility = Visibility.Hidden;
                    goto case 11;
                case 11:
                    if (!this.IsNearPanelMin)
                    {
                        this.NearFramePad1.Visibility = Visibility.Hidden;
                        this.NearFramePad8.Visibility = Visibility.Hidden;
                        this.NearBorderPad1.Visibility = Visibility.Hidden;
                        this.NearBorderPad8.Visibility = Visibility.Hidden;
                    }
                    break;

            }
            this.NearPanelCanvas.Visibility = Visibility.Visible;
        }
        private void SetNearSize(Image NearFrame, int w, int h)
        {
            NearFrame.Width = w;
            NearFrame.Height = h;
        }
        /// <summary>
        /// Fills the panel with frames -4..+4 around nowFrame, or -8..+8 when not in four-frame
        /// mode.
        /// </summary>
        private void NearFrameUpdate(int nowFrame, bool isBeep)
        {
            if (!this.IsNearPanelMin)
            {
                SetNearFrame(nowFrame - 8, NearFramePad1, isBeep);
                SetNearFrame(nowFrame - 7, NearFramePad2, isBeep);
                SetNearFrame(nowFrame - 6, NearFramePad3, isBeep);
                SetNearFrame(nowFrame - 5, NearFramePad4, isBeep);
            }
            SetNearFrame(nowFrame - 4, NearFrameF1, isBeep);
            SetNearFrame(nowFrame - 3, NearFrameF2, isBeep);
            SetNearFrame(nowFrame - 2, NearFrameF3, isBeep);
            SetNearFrame(nowFrame - 1, NearFrameF4, isBeep);
            SetNearFrame(nowFrame, NearFrameCenter, isBeep);
            SetNearFrame(nowFrame + 1, NearFrameF5, isBeep);
            SetNearFrame(nowFrame + 2, NearFrameF6, isBeep);
            SetNearFrame(nowFrame + 3, NearFrameF7, isBeep);
            SetNearFrame(nowFrame + 4, NearFrameF8, isBeep);
            if (!this.IsNearPanelMin)
            {
                SetNearFrame(nowFrame + 5, NearFramePad5, isBeep);
                SetNearFrame(nowFrame + 6, NearFramePad6, isBeep);
                SetNearFrame(nowFrame + 7, NearFramePad7, isBeep);
                SetNearFrame(nowFrame + 8, NearFramePad8, isBeep);
            }
        }
        /// <summary>
        /// Neighbour-panel fetch. It seeks by time and returns a pw x ph Mat that the caller owns,
        /// or null after an empty frame or error. When the capture is not open it returns an empty
        /// Mat.
        /// </summary>
        private Mat GetFrameToNearThumb(int adjustFrameNum, VideoCapture vCap, int pw, int ph, bool isBeep)
        {
                Mat buf = new Mat();
                if (IsvCapActive(vCap))
                {
                    try
                    {
                        double framemsec = 1000 * adjustFrameNum / vCap.Fps;
                        vCap.Set(VideoCaptureProperties.PosMsec, framemsec);
                        Mat fb = vCap.RetrieveMat();
                        if (fb != null)
                        {
                            if (!fb.Empty())
                            {
                                Mat dmat = new Mat();
                                OpenCvSharp.Size szd = new OpenCvSharp.Size(pw, ph);
                                Cv2.Resize(fb, dmat, szd, 0, 0, InterpolationFlags.Linear);
                                buf = dmat;
                            }
                            else
                            {
                                fb.Dispose();
                                buf.Dispose();
                                return null;
                            }
                            fb.Dispose();
                        }
                    }
                    catch 
                    {
                        String errMessage = "TSファイルの読み込み時にエラーが発生しました";
                        if (isBeep)
                        {
                            System.Windows.MessageBox.Show(errMessage, "TSアクセスエラー", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            System.Windows.MessageBox.Show(errMessage, "TSアクセスエラー", MessageBoxButton.OK);
                        }
                        if (buf != null) buf.Dispose();
                        return null;
                    }
                }
                return buf;
        }
        /// <summary>
        /// Fills one panel image. Hidden images are skipped, and frames outside 0.._totalFramDisp
        /// blank the image. Cache misses are decoded and stored, and the thumbnail is resized to
        /// the image size on each call.
        /// </summary>
        private void SetNearFrame(int getFrame, Image NearFrame, bool isBeep)
        {
            //非表示設定はスキップ
            if(NearFrame.Visibility != Visibility.Visible)
            {
                return;
            }

            //強制ブランク
            if (getFrame < 0 | getFrame > this._totalFramDisp)
            {
                NearFrame.Source = null;
                return;
            }

            //既存のバッファ内処理
            ThumbBuffer? tbuffer = this.TBufferCheck(getFrame, this.tbuff);
            //バッファになければ作成
            if (tbuffer == null)
            {
                // Decoded at strip size, so the cached entry serves the strip too; the cache takes
                // ownership of dmat.
                Mat dmat = this.GetFrameToNearThumb(getFrame, this.vCapture, this.scroll_frame_image_width, this.scroll_frame_image_height, isBeep);
                if (dmat == null)
                {
                    NearFrame.Source = null;
                    return;
                }
                tbuffer = this.TBufferThumbAdd(getFrame, dmat, this.tbuff, this.IsTBufferForward, this._mov_fps, this.ThumbBufferMax);
            }
            else
            {
                if (tbuffer.ThumbImg == null) return;
            }
            //変換
            Mat gmat = new Mat();
            // A resized copy is made for the image size and disposed after conversion, leaving the
            // cached thumbnail intact.
            OpenCvSharp.Size szd = new OpenCvSharp.Size((int)NearFrame.Width, (int)NearFrame.Height);
            Cv2.Resize(tbuffer.ThumbImg, gmat, szd, 0, 0, InterpolationFlags.Linear);
            using var bitSrc = gmat.ToBitmap();
            IntPtr intPtr = bitSrc.GetHbitmap();
            try
            {
                NearFrame.Source = Imaging.CreateBitmapSourceFromHBitmap(
                                                            intPtr,
                                                            IntPtr.Zero,
                                                            Int32Rect.Empty,
                                                            BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(intPtr);
            }
            gmat.Dispose();
        }

        /// <summary>
        /// Draws trim bars on a transparent 4-channel image placed over the slider, with the
        /// selected trim in a different colour. Example: a grid 1000 wide leaves 980 usable pixels,
        /// and with 9000 frames the trim [900,1799] starts at 980 * 900 / 9000 + 4 = 102. It is
        /// drawn from x 108 and is 98 pixels wide. Bars are at least 1 pixel wide.
        /// </summary>
        private void UpdateSliderImage()
        {
            if (this.trimList.Count < 1) return;
            var defbackColor = this.Background;
            Mat newSlider = new Mat(SLIDER_HEIGHT, (int)this.PreviewGrid.ActualWidth, MatType.CV_8UC4, new Scalar(0, 0, 0, 0));
            Double actw = this.PreviewGrid.ActualWidth - 20;
            TrimRange nowTrim = this.GetNowTrimRange(this.trimList, this.TrimListBox);
            foreach (TrimRange tr in this.trimList)
            {
                int dp_x =(int)( (actw * tr.Start) / this._totalFramCalc) + 4; //Panel *(pos/max)
                int dp_w = (tr.End- tr.Start) + 1;
                if(dp_w<1)dp_w = 1;
                dp_w = (int)(actw * dp_w / this._totalFramCalc);
                if(dp_w <1)dp_w = 1;
                OpenCvSharp.Rect dr = new OpenCvSharp.Rect(SLIDER_SLIDER_LEFT+dp_x, SLIDER_IMAGE_TOP, dp_w,SLIDER_IMAGE_HEIGHT);
                if (nowTrim.No != tr.No)
                {
                    Cv2.Rectangle(newSlider, dr, new OpenCvSharp.Scalar(116, 175, 130, 255), -1);
                }
                else
                {
                    Cv2.Rectangle(newSlider, dr, new OpenCvSharp.Scalar(224, 173, 154, 255), -1);
                }
            }
            //新規を反映
            using var bitSrc = newSlider.ToBitmap();
            IntPtr intPtr = bitSrc.GetHbitmap();
            try
            {
                    this.sliderImage.Source = Imaging.CreateBitmapSourceFromHBitmap(intPtr,
                                                    System.IntPtr.Zero,
                                                    System.Windows.Int32Rect.Empty,
                                                    BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(intPtr);
            }
            //旧を削除
            newSlider.Dispose();
        }

        /// <summary>
        /// ミニフレーム表示
        /// </summary>
        /// <param name="mode"></param>
        public void SetMiniFrameDisp(int mode)
        {
            // Sets the panel mode from outside and refreshes sizes and thumbnails. The panel is
            // made visible whatever the mode.
            this.NearPanelMode = mode;
            this.NearPanelThumb.Visibility = Visibility.Visible;
            this.NearPanelSizeUpdate();
            this.UpdateThumb();
        }

        private async void SetFrameFromMouse(int frameNo)
        {
            await this.DrawPreviewAsync(frameNo);
        }
        /// <summary>
        /// Maps the mouse x over the strip to a cell's first frame: x plus the window offset minus
        /// 2, divided by the cell width. Example: offset 183 and x 400 give 581 / 178 = cell 3, so
        /// the frame is 900 + 3 * 30 = 990. Returns -1 when the strip is hidden.
        /// </summary>
        private int GetThumbnailFrame()
        {
            if (!this.IsScrollDisp) return -1;
            //マウスの現在位置取得
            System.Windows.Point mp = Mouse.GetPosition(ThumbCanvas);
            double mouseX = mp.X + this.oldScrollDispPosX-2;
            //描画位置から位置決め
            int getPos = 0;
            if (mouseX > 0)
            {
                getPos = (int)(Math.Floor(mouseX / this.scroll_frame_disp_width));
            }
            return (this.oldScrollTopFrame + (getPos * this.scroll_skip_frame));
        }
        private void StackPanelThumb_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            int frame = this.GetThumbnailFrame();
            this.SetFrameFromMouse(frame);
        }
        private void StackPanelThumb_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }
        /// <summary>
        /// 移動用タイマー達
        /// </summary>
        private DispatcherTimer mouse_timer;
        /// <summary>
        /// True from a right-button press on the strip until release, leaving the strip, or
        /// closing; MouseMove updates the pitch only while it is set.
        /// </summary>
        private bool IsMouseMoveRight = false;
        private int MouseMovePitch;

        /// <summary>
        /// Each timer tick steps the preview by pitch times the multiplier. With IsRightButtonInc,
        /// pitch ±1 steps one frame and larger pitches are reduced by one before multiplying.
        /// Example: pitch 3 with multiplier 10 gives 30, or 20 with IsRightButtonInc.
        /// </summary>
        private void MouseTimerMethod(Object sender, EventArgs e)
        {
            if(MouseMovePitch == 0) {
                return;
            }
            int movx;
            if (!this.IsRightButtonInc)
            {
                movx = this.MouseMovePitch * this.MouseRightButtonMagnification;
            }
            else
            {
                if (MouseMovePitch < -1) movx = (this.MouseMovePitch + 1) * this.MouseRightButtonMagnification;
                else if (MouseMovePitch > 1) movx = (this.MouseMovePitch - 1) * this.MouseRightButtonMagnification;
                else movx = this.MouseMovePitch;
            }
            this.SetFrameFromMouse(this.NowDispPreviewFrameNum + movx);
        }
        private void MouseStopTimer(object sender, CancelEventArgs e)
        {
            this.MouseStopTimerProc();
        }

        /// <summary>
        /// Stops the timer only when right-button stepping was active.
        /// </summary>
        private void MouseStopTimerProc()
        {
            if (this.IsMouseMoveRight)
            {
                this.mouse_timer.Stop();
                this.IsMouseMoveRight = false;
                this.WriteFrameInfo("Mouse Move Stop", Brushes.Black);
            }
        }
        /// <summary>
        /// Pitch comes from the mouse position relative to the centre cell's left edge. It is
        /// negative to the left, positive to the right of the marker, zero over it, and limited to
        /// ±5. Example: grid width 1000 puts the edge at 2 * 178 = 356, so x 100 gives -1 + (-256 /
        /// 178) = -2 and x 600 gives 2.
        /// </summary>
        private void GetMouseMovePitch()
        {
            if (!this.IsScrollDisp) return;
            System.Windows.Point mp = Mouse.GetPosition(ThumbCanvas);
            int center = (int)((this.PreviewGrid.ActualWidth - 2) / this.scroll_frame_disp_width + 2) / 2 - 1;
            center *= this.scroll_frame_disp_width;
            int pitch = 0;
            if (mp.X < center)
            {
                pitch = -1 + (int)Math.Floor(mp.X - center) / this.scroll_frame_disp_width;
                if (pitch < -5) pitch = -5;
            } 
            else if (mp.X > (center + 1 + this.scroll_frame_image_width/scroll_skip_frame))
            {
                pitch = 1 + (int)Math.Floor(mp.X - center) / this.scroll_frame_disp_width;
                if (pitch > 5) pitch = 5;
            }
            this.MouseMovePitch = pitch;
            String mess;
            if (!this.IsRightButtonInc)
            {
                mess = "ThumbMove(frame): " + this.MouseMovePitch.ToString() + " (x" + this.MouseRightButtonMagnification.ToString() + ")";
            }
            else
            {
                if (MouseMovePitch < -1) mess = "ThumbMove(frame): " + (this.MouseMovePitch+1).ToString() + " (x" + this.MouseRightButtonMagnification.ToString() + ")";
                else if (MouseMovePitch > 1) mess = "ThumbMove(frame): " + (this.MouseMovePitch-1).ToString() + " (x" + this.MouseRightButtonMagnification.ToString() + ")";
                else mess = "ThumbMove(frame): " + this.MouseMovePitch.ToString() + " (near step)";
            }
            this.WriteFrameInfo(mess, Brushes.Black);
        }
        /// <summary>
        /// Creates the timer if needed, sets a 34 ms interval, and attaches the tick handler plus a
        /// Closing handler that stops it.
        /// </summary>
        public void SetMouseRightInit()
        {
            if (this.mouse_timer == null)
            {
                this.mouse_timer = new System.Windows.Threading.DispatcherTimer();
            }
            this.mouse_timer.Interval = new TimeSpan(0, 0, 0, 0, 34); //1/30
            this.mouse_timer.Tick += new System.EventHandler(this.MouseTimerMethod);
            this.Closing += new CancelEventHandler(this.MouseStopTimer);
        }
        /// <summary>
        /// A right-button press starts stepping at the current pitch. Release or leaving the strip
        /// stops it, and moving the mouse updates the pitch.
        /// </summary>
        private void StackPanelThumb_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.IsMouseMoveRight = true;
            this.GetMouseMovePitch();
            if (this.mouse_timer == null) this.SetMouseRightInit();
            this.mouse_timer.Start();
        }
        private void StackPanelThumb_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.MouseStopTimerProc();
        }
        private void StackPanelThumb_MouseLeave(object sender, MouseEventArgs e)
        {
            this.MouseStopTimerProc();
        }

        private void StackPanelThumb_MouseMove(object sender, MouseEventArgs e)
        {
            if (!this.IsScrollDisp) return;
            if (!this.IsMouseMoveRight) return;
            this.GetMouseMovePitch();
        }

        /// <summary>
        /// Each neighbour image jumps by its fixed offset from the shown frame, -8 to +8.
        /// </summary>
        private void NearFramePad1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.SetFrameFromMouse(this.NowDispPreviewFrameNum - 8);
        }
        private void NearFramePad2_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.SetFrameFromMouse(this.NowDispPreviewFrameNum - 7);
        }
        private void NearFramePad3_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.SetFrameFromMouse(this.NowDispPreviewFrameNum - 6);
        }
        private void NearFramePad4_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.SetFrameFromMouse(this.NowDispPreviewFrameNum - 5);
        }
        private void NearFrameF1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.SetFrameFromMouse(this.NowDispPreviewFrameNum - 4);
        }
        private void NearFrameF2_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.SetFrameFromMouse(this.NowDispPreviewFrameNum - 3);
        }
        private void NearFrameF3_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.SetFrameFromMouse(this.NowDispPreviewFrameNum - 2);
        }
        private void NearFrameF4_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.SetFrameFromMouse(this.NowDispPreviewFrameNum - 1);
        }
        private void NearFrameF5_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.SetFrameFromMouse(this.NowDispPreviewFrameNum + 1);
        }
        private void NearFrameF6_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.SetFrameFromMouse(this.NowDispPreviewFrameNum + 2);
        }
        private void NearFrameF7_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.SetFrameFromMouse(this.NowDispPreviewFrameNum + 3);
        }
        private void NearFrameF8_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.SetFrameFromMouse(this.NowDispPreviewFrameNum + 4);
        }
        private void NearFramePad5_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.SetFrameFromMouse(this.NowDispPreviewFrameNum + 5);
        }
        private void NearFramePad6_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.SetFrameFromMouse(this.NowDispPreviewFrameNum + 6);
        }
        private void NearFramePad7_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.SetFrameFromMouse(this.NowDispPreviewFrameNum + 7);
        }
        private void NearFramePad8_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.SetFrameFromMouse(this.NowDispPreviewFrameNum + 8);
        }

        /// <summary>
        /// Height of the trim band above the strip thumbnails, and of the label band below them.
        /// </summary>
        private const Int32 SCROLL_FRAME_IMAGE_TOP = 9;
        private const Int32 SCROLL_FRAME_TIME_HEIGHT = 18;
        private const Int32 SCROLL_FRAME_DISP_LEFT_PAD = 1;
        private const Int32 SCROLL_FRAME_DISP_BOTTOM_PAD = 2;
        private const Int32 SCROLL_FRAME_IMAGE_WIDTH_DEF = 176; //16:9 144p
        private const Int32 SCROLL_FRAME_IMAGE_HEIGHT_DEF = 99;
        /// <summary>
        /// Default strip step in frames.
        /// </summary>
        private const Int32 SCROLL_SKIP_FRAME = 30;

        /// <summary>
        /// Slider picture height, plus the bar's x offset, top and height inside it.
        /// </summary>
        private const Int32 SLIDER_HEIGHT = 30;
        private const Int32 SLIDER_SLIDER_LEFT = 6;
        private const Int32 SLIDER_IMAGE_TOP = 2;
        private const Int32 SLIDER_IMAGE_LEFT = 6;
        private const Int32 SLIDER_IMAGE_HEIGHT = 5;
        private const Int32 SLIDER_CANVAS_HEIGHT = 30;

        /// <summary>
        /// Frees the GDI handles created by Bitmap.GetHbitmap after each conversion to
        /// BitmapSource.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        private const int VideoCaptureFrameCount_PAD = 1;

        /// <summary>
        /// The single capture shared by preview, playback, strip, panel and still saves. Worker
        /// reads lock on it, and Window_Closing disposes it under the same lock.
        /// </summary>
        private VideoCapture vCapture = null;
        /// <summary>
        /// Set at the start of closing and checked by draws and the play loop so they stop early;
        /// cleared again if the close is cancelled.
        /// </summary>
        private bool IsCloseFlag = false;
        /// <summary>
        /// Set while GetFrameToThumb decodes; UpdateThumb and DrawPreviewAsync back off while it is
        /// true.
        /// </summary>
        private bool IsNowGetFrameThumb = false;

        /// <summary>
        /// TrimList総frame数(計算用)
        /// </summary>
        private int _totalFramCalc;
        /// <summary>
        /// TrimList表示用端数調整後のフレーム数
        /// </summary>
        private int _totalFramDisp;
        /// <summary>
        /// 開始字のジャンプ終端(Decode Erorr Frame対策)
        /// </summary>
        private int _jumpFramEnd;
        /// <summary>
        /// avs表示用1秒にのパフレーム数 Decodeのフレーム数が多いので併記
        /// </summary>
        private double _mov_fps;

        /// <summary>
        /// Single pending-request slot. A draw that arrives while busy stores its frame here,
        /// overwriting any earlier one, and the running draw replays it.
        /// </summary>
        private bool IsPreviewWaitFlag = false;
        private int SetPreviewWaitFrameNo = 0;

        /// <summary>
        /// True while a pending request is being replayed; requests that collide during it are
        /// dropped instead of parked.
        /// </summary>
        private bool IsPreviewFollow = false;

        /// <summary>
        /// Play loop condition, cleared by PreviewPlayStop, the end of the video, or closing.
        /// </summary>
        private bool IsMoviePlay = false;
        /// <summary>
        /// Seek handed to the play loop, in milliseconds; the loop clears the flag when it applies
        /// the seek.
        /// </summary>
        private bool IsMoviePlaySliderChange = false;
        private double targetSliderChangeMSec = 0;
        private bool IsScrollUpdateWaitFlag = false;
        /// <summary>
        /// True while PreviewTrimTopAsync or PreviewTrimEndAsync draw; UpdateThumb skips during
        /// that time.
        /// </summary>
        private bool IsDrawPreview = false;

        //プレビュー再生用の処理
        bool ForceSameDispNoPreviewUpdate = false;
        /// <summary>
        /// Batch flag. While it is set, key presses are rejected, TrimInfoUpdate and UpdateThumb do
        /// nothing, colour updates inside draws are skipped, and the CM selection handler ignores
        /// changes.
        /// </summary>
        private bool IsKeyProc=false;
        /// <summary>
        /// Guards the list double-click handlers against re-entry.
        /// </summary>
        private bool IsDoubleClick = false;
        /// <summary>
        /// Added to the debug list as row 16 when it is not empty.
        /// </summary>
        private string fpsRate = "";

        /// <summary>
        /// Set by UpdateThumb when it skipped because Left Shift was held; the key-up handler then
        /// performs the redraw.
        /// </summary>
        private bool IsLeftShiftKeyDown = false;
        private const double _SliderMoveIntervalSec = 0.5;
    }
}
