/*
 * Holds the viewer's user preferences (window geometry, key step amounts, thumbnail, colour and
 * file-move options, ten numbered frame memories) and keeps them in an XML file next to the
 * running executable. XmlSerializer reads and writes only the public read/write properties, so
 * every value here is exposed as one, some through private backing fields as the class summary
 * describes. The static Instance is the shared copy that WriteConfig saves. ReadConfig returns a
 * separate new object or null and leaves Instance untouched, so putting a loaded object in use
 * means assigning it to Instance. Before each save, WriteConfig pushes earlier files down a chain
 * of .old and numbered .old backups.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace TrimViewer
{
    /// <summary>
    /// Summary description for Settings.
    /// XMLシリアライザのため、プロパティはpublicにして
    /// getter, setterが必要なので、setter内でバック・エンド変数へアクセス
    /// </summary>
    [Serializable()]
    public class Settings
    {
        #region バージョン文字列
        //--------------------
        // バージョン文字列
        public string Version { get; set; }
        #endregion

        #region メインウインドウ
        /// <summary>
        /// Main window geometry; being private, these fields never reach the XML themselves, only
        /// through MainPosX, MainPosY, MainWidth and MainHeight below.
        /// </summary>
        private double _posx;
        private double _posy;
        private double _w;
        private double _h;
        #endregion

        #region プレビューウインドウ
        /// <summary>
        /// Preview window geometry, stored in the XML through PrePosX to PreHeight.
        /// </summary>
        private double _pre_x;
        private double _pre_y;
        private double _pre_w;
        private double _pre_h;
        #endregion

        #region final trim ウインドウ
        /// <summary>
        /// Final trim window geometry, stored in the XML through TcPosX to TcHeight.
        /// </summary>
        private double _tc_x;
        private double _tc_y;
        private double _tc_w;
        private double _tc_h;
        #endregion

        #region Num0-9 メモリ
        /// <summary>
        /// Ten parallel memory slots: slot k is NumK_lock, NumK_frame and NumK_Comment, each its
        /// own XML element, so adding a slot means three new properties plus their constructor
        /// defaults.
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
        /// Frame counts per slot as plain ints; the constructor gives each slot its own default.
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
        #endregion

        #region Ctrl Left／Right 移動速度変更倍率
        /// <summary>
        /// Multipliers for Ctrl+Right and Ctrl+Left, defaulting to 3 and 12.
        /// </summary>
        public int CtrlRKeyMagnification { get; set; }
        public int CtrlLKeyMagnification { get; set; }
        #endregion

        #region 出力時の末尾の安全マージン
        /// <summary>
        /// Defaults to 60 in the constructor.
        /// </summary>
        public int EndSafeMargin { get; set; }
        #endregion

        #region サムネイル画像格納バッファ数
        /// <summary>
        /// Unsigned, so a negative number in the XML makes Deserialize throw
        /// InvalidOperationException, which ReadConfig turns into a null result for the whole file.
        /// </summary>
        public uint ThumbBufferNum { get; set; }
        #endregion

        #region テンポラリファイル作成モード
        public bool UseTempMode { get; set; }
        #endregion

        #region Ctrl左右キー 移動速度 正負逆転
        public bool IsCtrlReverse { get; set; }
        #endregion

        #region 確認ダイアログ表示状態記憶用
        public bool IsCloseMessageBoxSkip { get; set; }
        #endregion

        #region キーフレーム画像散布図から選択範囲とトリム候補範囲のトリムタグ作成
        /// <summary>
        /// The XML element name is the property name as spelled, so renaming it would leave values
        /// already saved under this name unread and back at the constructor default.
        /// </summary>
        public bool IsKeyframeRaange { get; set; }
        #endregion

        #region Log.UTF8 を使用するかどうかのフラグ
        /// <summary>
        /// Int flag rather than bool; the constructor sets it and UseUTF8_Avs to 0.
        /// </summary>
        public int UseUTF8_Log { get; set; }
        #endregion

        #region trim.avs を使用するかどうかのフラグ
        public int UseUTF8_Avs { get; set; }
        #endregion

        #region Page Up／Down移動量
        /// <summary>
        /// Signed step amounts: the constructor stores the Up amount as -150 and the Down amount as
        /// +150.
        /// </summary>
        public int PageUpNum { get; set; }
        public int PageDownNum { get; set; }
        #endregion

        #region Key Up／Down／Left／Right移動量
        /// <summary>
        /// Same sign rule as the page amounts: up and left default negative (-30, -1), down and
        /// right positive (30, 1).
        /// </summary>
        public int ArrowKeyU { get; set; }
        public int ArrowKeyD { get; set; }
        public int ArrowKeyL { get; set; }
        public int ArrowKeyR { get; set; }
        #endregion

        #region 掃除中にビープ音を鳴らすかどうか
		/// <summary>
		/// Defaults to true, one of the few options that start on.
		/// </summary>
		public bool IsBeep { get; set; }
		#endregion

		#region TS 移動するかどうか
		public bool IsTsMove { get; set; }
        #endregion

        #region TS 移動先
        /// <summary>
        /// Empty string by default.
        /// </summary>
        public string TsMovePath { get; set; }
        #endregion

        #region その他すべての移動を行うかどうか
        public bool IsMoveOther { get; set; }
        #endregion

        #region temp ファイル 移動するかどうか
        public bool IsTempMove { get; set; }
        #endregion

        #region temp ファイル 移動先
        public string TempMovePath { get; set; }
        #endregion

        #region temp Log ファイル 移動するかどうか
        public bool IsTempLog { get; set; }
        #endregion

        #region temp ファイル 移動するかどうか
        public bool IsTempFile { get; set; }
        #endregion

        #region temp Bak ファイル 移動するかどうか
        public bool IsTempBak { get; set; }
        #endregion

        #region temp Keyframe ファイル 移動するかどうか
        public bool IsTempKeyframe { get; set; }
        #endregion

        #region 移動対象 ラジオボタンチェック
        /// <summary>
        /// Int selector for the move-target radio buttons, default 0.
        /// </summary>
        public int TempMoveSelect { get; set; }
        #endregion

        #region ごみ箱を使用するかどうか
        public bool IsUseTrashBox { get; set; }
        #endregion

        #region デバッグモード
        public bool IsViewerDebugMode { get; set; }
        #endregion

        #region 右クリックで早送りする倍率
        public int MouseRightButtonMagnification { get; set; }
        #endregion

        #region 右クリック長押ししながら←ボタンを押すと右で加速するかどうか
        public bool IsRightButtonInc { get; set; }
        #endregion

        #region 近傍画像の挙動タイプ
        /// <summary>
        /// Int mode code, default 0; the modes themselves are not defined here.
        /// </summary>
        public int NearPanelMode { get; set; }
        #endregion

        #region サムネイル画像サイズ変更タイプ
        /// <summary>
        /// Int mode code, default 1.
        /// </summary>
        public int ThumbTimeMode { get; set; }
        #endregion

        #region サムネイル画像表示領域パネル最小化オプション
        public bool IsNearPanelMin { get; set; }
        #endregion

        #region サムネイル画像 横サイズ
        /// <summary>
        /// Width and height default to 176 by 99.
        /// </summary>
        public int ThumbWidth { get; set; }
        #endregion

        #region サムネイル画像 縦サイズ
        public int ThumbHeight { get; set; }
        #endregion

        #region サムネイル画像 サイズ計算
        public bool IsThumbSizeCalc { get; set; }
        #endregion

        #region セーブタグによる自動保存フラグ
        public bool IsAutoSave { get; set; }
        #endregion

        #region 左ボタンを離したときに強制リロード
        public bool IsLeftKeyUpReDraw { get; set; }
        #endregion

        #region ゲンゴロウ ダークモード
        public bool IsDarkMode { get; set; }
        #endregion

        #region 画像パス (ゲンゴロウ＞スキップする CM 画像)
        private string _image_path;
        /// <summary>
        /// Defaults to the current user's Pictures folder, resolved each time the constructor runs,
        /// including when the serializer builds an object before applying the saved value.
        /// </summary>
        public string ImagePath { get { return _image_path; } set { _image_path = value; } }
        #endregion

        #region Main Window
        /// <summary>
        /// Plain pass-throughs to the private fields declared at the top of the class; these names,
        /// not the field names, are the XML element names.
        /// </summary>
        public double MainPosX { get { return _posx; } set { _posx = value; } }
        public double MainPosY { get { return _posy; } set { _posy = value; } }
        public double MainWidth { get { return _w; } set { _w = value; } }
        public double MainHeight { get { return _h; } set { _h = value; } }

        /// <summary>
        /// Divider positions for the main window, defaults 302 and 267.
        /// </summary>
        private double _divLeft;
        private double _divLog;
        /// <summary>
        /// Exposed as LastLogDirectory, so that is the element name in the file.
        /// </summary>
        private string _LastDirectory;
        private string _LastDirectoryTS;

        public double MainDivLeft { get { return _divLeft; } set { _divLeft = value; } }
        public double MainDivLog { get { return _divLog; } set { _divLog = value; } }
        public string LastLogDirectory { get { return _LastDirectory; } set { _LastDirectory = value; } }
        public string LastDirectoryTS { get { return _LastDirectoryTS; } set { _LastDirectoryTS = value; } }

        private bool _WindowMaximized;
        /// <summary>
        /// Stored separately from MainWidth and MainHeight; nothing in this class links the two.
        /// </summary>
        public bool WindowMaximized { get { return _WindowMaximized; } set { _WindowMaximized = value; } }
        #endregion

        #region Preview Window
        /// <summary>
        /// Pass-throughs for the preview geometry fields.
        /// </summary>
        public double PrePosX { get { return _pre_x; } set { _pre_x = value; } }
        public double PrePosY { get { return _pre_y; } set { _pre_y = value; } }
        public double PreWidth { get { return _pre_w; } set { _pre_w = value; } }
        public double PreHeight { get { return _pre_h; } set { _pre_h = value; } }

        private bool _PreWindowMaximized;
        public bool PreWindowMaximized { get { return _PreWindowMaximized; } set { _PreWindowMaximized = value; } }
        #endregion

        #region Final Trim Window
        /// <summary>
        /// Pass-throughs for the final trim geometry fields.
        /// </summary>
        public double TcPosX { get { return _tc_x; } set { _tc_x = value; } }
        public double TcPosY { get { return _tc_y; } set { _tc_y = value; } }
        public double TcWidth { get { return _tc_w; } set { _tc_w = value; } }
        public double TcHeight { get { return _tc_h; } set { _tc_h = value; } }

        private bool _TcWindowMaximized;
        public bool TcWindowMaximized { get { return _TcWindowMaximized; } set { _TcWindowMaximized = value; } }
        #endregion

        //--------------------
        #region スクロールバー表示のon／off
        private bool _CheckInfoDisp;
        private bool _CheckScrollDisp;

        /// <summary>
        /// Scroll display defaults on and info display off.
        /// </summary>
        public bool CheckInfoDisp { get { return _CheckInfoDisp; } set { _CheckInfoDisp = value; } }
        public bool CheckScrollDisp { get { return _CheckScrollDisp; } set { _CheckScrollDisp = value; } }
        #endregion

        //--------------------
        #region TS アクセステストのon／off
        private bool _IsTSAccessTest;
        /// <summary>
        /// Both this test and IsErrCheck default off.
        /// </summary>
        public bool IsTSAccessTest { get { return _IsTSAccessTest; } set { _IsTSAccessTest = value; } }
        #endregion

        //--------------------
        #region エラーチェックのon／off
        private bool _IsErrCheck;
        public bool IsErrCheck { get { return _IsErrCheck; } set { _IsErrCheck = value; } }
        #endregion

        //--------------------
        #region _PreviewSizeMode
        private int _PreviewSizeMode;
        /// <summary>
        /// Int code defaulting to 5; its meaning is not defined in this class.
        /// </summary>
        public int PreviewSizeMode { get { return _PreviewSizeMode; } set { _PreviewSizeMode = value; } }

        #endregion

        #region 色選択
        /// <summary>
        /// Colours are kept as strings so they serialize as plain text; each of the Select and End
        /// groups has F, S and E variants for both background and font, while Other has only an F
        /// variant.
        /// </summary>
        private string _bgColorSelectTrimF;
        private string _bgColorSelectTrimS;
        private string _bgColorSelectTrimE;
        private string _bgColorEndTrimF;
        private string _bgColorEndTrimS;
        private string _bgColorEndTrimE;
        private string _bgColorOtherTrimF;
        private string _fontColorSelectTrimF;
        private string _fontColorSelectTrimS;
        private string _fontColorSelectTrimE;
        private string _fontColorEndTrimF;
        private string _fontColorEndTrimS;
        private string _fontColorEndTrimE;
        private string _fontColorOtherTrimF;
        /// <summary>
        /// These properties, not the private fields, carry the colours in the XML.
        /// </summary>
        public string BgColorSelectTrimF { get { return _bgColorSelectTrimF; } set { _bgColorSelectTrimF = value; } }
        public string BgColorSelectTrimS { get { return _bgColorSelectTrimS; } set { _bgColorSelectTrimS = value; } }
        public string BgColorSelectTrimE { get { return _bgColorSelectTrimE; } set { _bgColorSelectTrimE = value; } }
        public string BgColorEndTrimF { get { return _bgColorEndTrimF; } set { _bgColorEndTrimF = value; } }
        public string BgColorEndTrimS { get { return _bgColorEndTrimS; } set { _bgColorEndTrimS = value; } }
        public string BgColorEndTrimE { get { return _bgColorEndTrimE; } set { _bgColorEndTrimE = value; } }
        public string BgColorOtherTrimF { get { return _bgColorOtherTrimF; } set { _bgColorOtherTrimF = value; } }
        public string FontColorSelectTrimF { get { return _fontColorSelectTrimF; } set { _fontColorSelectTrimF = value; } }
        public string FontColorSelectTrimS { get { return _fontColorSelectTrimS; } set { _fontColorSelectTrimS = value; } }
        public string FontColorSelectTrimE { get { return _fontColorSelectTrimE; } set { _fontColorSelectTrimE = value; } }
        public string FontColorEndTrimF { get { return _fontColorEndTrimF; } set { _fontColorEndTrimF = value; } }
        public string FontColorEndTrimS { get { return _fontColorEndTrimS; } set { _fontColorEndTrimS = value; } }
        public string FontColorEndTrimE { get { return _fontColorEndTrimE; } set { _fontColorEndTrimE = value; } }
        public string FontColorOtherTrimF { get { return _fontColorOtherTrimF; } set { _fontColorOtherTrimF = value; } }
        #endregion

        //--------------------
        #region 設定ファイル入出力
        [NonSerialized] private static Settings _instance;
        //--------------------
        [XmlIgnore] public static Settings Instance { get { if (_instance == null) { _instance = new Settings(); } return _instance; } set { _instance = value; } }

        //--------------------
        public Settings()
        {
            //--------------------
            // バージョン文字列
            Version = "";

            //--------------------
            _posx = _posy = 8;               // メインウィンドウ位置
            // XmlSerializer runs this parameterless constructor before applying saved elements, so
            // every value set here is what a property keeps when an older file lacks its element.
            // All three windows default to 1024 by 640.
            _w = 1024;
            _h = 640;

            //--------------------
            _pre_x = _pre_y = 16;            // プレビューウィンドウ位置
            _pre_w = 1024;
            _pre_h = 640;

            //--------------------
            // divwindow 幅
            _divLeft = 302;
            // Default divider widths for the main window.
            _divLog = 267;

            //--------------------
            // ダイアログの最終ディレクトリ保存用
            _LastDirectory = "";
            // Directory memories start as empty strings rather than null.
            _LastDirectoryTS = "";

            //--------------------
            _tc_x = _tc_y = 16;                // finaltrim ウィンドウ位置
            _tc_w = 1024;
            _tc_h = 640;

            // All three windows start un-maximized.
            _WindowMaximized = false;
            _PreWindowMaximized = false;
            _TcWindowMaximized = false;

            //--------------------
            _CheckScrollDisp = true;
            // Scroll display on, info display off.
            _CheckInfoDisp = false;

            //--------------------
            _IsTSAccessTest = false;
            // Both checks start off.
            _IsErrCheck = false;

            //--------------------
            _PreviewSizeMode = 5;

            //--------------------
            // 色
            _bgColorEndTrimF = "#FFFF69B4";
            // Eight-digit "#AARRGGBB" strings with alpha first; FF alpha means fully opaque. In
            // the End group the font colours default to the same values as the backgrounds.
            _bgColorEndTrimS = "#FF6A5ACD";
            _bgColorEndTrimE = "#FFFF1493";
            _bgColorSelectTrimF = "#FF8FA5E0";
            _bgColorSelectTrimS = "#FFAFC5E0";
            _bgColorSelectTrimE = "#FF6F85E0";
            _bgColorOtherTrimF = "#FF82AF74";
            _fontColorEndTrimF = "#FFFF69B4";
            _fontColorEndTrimS = "#FF6A5ACD";
            _fontColorEndTrimE = "#FFFF1493";
            _fontColorSelectTrimF = "#FF4169E1";
            _fontColorSelectTrimS = "#FF0000FF";
            _fontColorSelectTrimE = "#FF4B0082";
            _fontColorOtherTrimF = "#FF006400";

            //--------------------
            // 画像パス
            _image_path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures);

            //--------------------
            // Num0-9 メモリ初期化
            Num0_lock = false;
            // Every memory slot starts unlocked.
            Num1_lock = false;
            Num2_lock = false;
            Num3_lock = false;
            Num4_lock = false;
            Num5_lock = false;
            Num6_lock = false;
            Num7_lock = false;
            Num8_lock = false;
            Num9_lock = false;

            Num0_frame = 0;
            // Per-slot frame defaults; slots 4 and 7 share 1800 and slots 6 and 9 share 300, while
            // slot 0 starts at 0.
            Num1_frame = 43200;
            Num2_frame = 45000;
            Num3_frame = 600;
            Num4_frame = 1800;
            Num5_frame = 450;
            Num6_frame = 300;
            Num7_frame = 1800;
            Num8_frame = 3600;
            Num9_frame = 300;

            // Placeholder text whose digit matches the slot number.
            Num0_Comment = "Comment0";
            Num1_Comment = "Comment1";
            Num2_Comment = "Comment2";
            Num3_Comment = "Comment3";
            Num4_Comment = "Comment4";
            Num5_Comment = "Comment5";
            Num6_Comment = "Comment6";
            Num7_Comment = "Comment7";
            Num8_Comment = "Comment8";
            Num9_Comment = "Comment9";

            // Ctrl+Right uses 3 and Ctrl+Left uses 12.
            CtrlRKeyMagnification = 3;
            CtrlLKeyMagnification = 12;

            EndSafeMargin = 60;

            // 128 thumbnail buffers by default.
            ThumbBufferNum = 128;

            UseTempMode = false;

            IsCtrlReverse = false;

            IsCloseMessageBoxSkip = false;

            // Chained assignment sets both encoding flags to 0.
            UseUTF8_Log = UseUTF8_Avs = 0;

            // Page keys default to ±150 and the arrow keys to ±30 vertically and ±1 horizontally,
            // negative for up and left.
            PageUpNum = -150;
            PageDownNum = 150;

            ArrowKeyU = -30;
            ArrowKeyD = 30;
            ArrowKeyL = -1;
            ArrowKeyR = 1;

            // Beep on by default.
            IsBeep = true;

            IsTsMove = false;
            // Target paths start empty until the user sets them.
            TsMovePath = "";

            IsTempMove = false;
            TempMovePath = "";

            IsMoveOther = false;

            // All four temp categories start unselected, with selector 0.
            IsTempLog = false;
            IsTempFile = false;
            IsTempBak = false;
            IsTempKeyframe = false;
            TempMoveSelect = 0;

            IsUseTrashBox = false;

            IsViewerDebugMode = false;

            // A multiplier of 1 by default.
            MouseRightButtonMagnification = 1;

            IsRightButtonInc = false;

            // Thumbnail defaults: mode 0, time mode 1, panel not minimized, 176 by 99 with size
            // calculation on.
            NearPanelMode = 0;
            ThumbTimeMode = 1;
            IsNearPanelMin = false;
            ThumbWidth = 176;
            ThumbHeight = 99;
            IsThumbSizeCalc = true;

            // Automatic saving starts on.
            IsAutoSave = true;

            // Forced redraw on left-button release and dark mode both start off.
            IsLeftKeyUpReDraw = false;

            IsDarkMode = false;
        }

        //--------------------
        public static string GetConfigFilePath()
        {
            // Builds the settings file path from the running executable's full path by replacing
            // its extension.
            string fp = Process.GetCurrentProcess().MainModule.FileName;
            string fe = System.IO.Path.GetExtension(fp);
            // The pattern is the escaped extension anchored at the end, matched
            // case-insensitively: "C:\apps\TrimViewer.EXE" gives ".EXE" and becomes
            // "C:\apps\TrimViewer.xml". With no extension the pattern is just "$", so ".xml" is
            // appended.
            string fn = Regex.Replace(fp, Regex.Escape(fe) + "$", ".xml", RegexOptions.IgnoreCase);
            return fn;
        }

        //--------------------
        public static string GetOldConfigFilePath()
        {
            // Same substitution as GetConfigFilePath with ".old", naming the first backup that
            // WriteConfig moves the current file to.
            string fp = Process.GetCurrentProcess().MainModule.FileName;
            string fe = System.IO.Path.GetExtension(fp);
            string fn = Regex.Replace(fp, Regex.Escape(fe) + "$", ".old", RegexOptions.IgnoreCase);
            return fn;
        }

        //--------------------
        public static string GetBakConfigFilePath(int i)
        {
            string fp = Process.GetCurrentProcess().MainModule.FileName;
            string fe = System.IO.Path.GetExtension(fp);
            // Appends the number to ".old", so i = 3 turns "TrimViewer.exe" into
            // "TrimViewer.old3"; i is not range-checked here.
            string fn = Regex.Replace(fp, Regex.Escape(fe) + "$", ".old" + i, RegexOptions.IgnoreCase);
            return fn;
        }

        //--------------------
        public static Settings ReadConfig()
        {
            // Reads from the same path WriteConfig writes to.
            string file = GetConfigFilePath();

            try
            {
                // A missing file gives null rather than an exception; the caller decides whether
                // to fall back to defaults.
                if (!System.IO.File.Exists(file)) return null;
                // No BOM is assumed, but this StreamReader overload still detects a byte order
                // mark, so a file saved with one also reads.
                using (StreamReader sr = new StreamReader(file, new System.Text.UTF8Encoding(false)))
                {
                    XmlSerializer s = new System.Xml.Serialization.XmlSerializer(typeof(Settings));
                    try
                    {
                        // Deserialize builds a new object through the constructor and overwrites
                        // only the elements present, so missing ones keep their defaults; Instance
                        // is not changed.
                        Settings o = (Settings)s.Deserialize(sr);
                        return o;
                    }
                    catch (System.InvalidOperationException)
                    {
                        // Malformed XML or a value that doesn't parse into its property type
                        // surfaces as InvalidOperationException and yields null.
                        return null;
                    }
                }
            }
            catch
            {
                // Any other failure, such as denied access or an I/O error, also yields null, so a
                // caller cannot tell a missing file from an unreadable one.
                return null;
            }
        }

        //--------------------
        public static bool WriteConfig()
        {
            // Saves the shared Instance, not a passed-in object, to the path ReadConfig reads.
            string file = GetConfigFilePath();

            try
            {
                //--------------------
                // 古いファイルを移動
                if (System.IO.File.Exists(file))
                {
                    // Rotation runs only when a current .xml exists; if .old is absent the .xml
                    // simply becomes .old.
                    string tmpFile = GetOldConfigFilePath();
                    if (System.IO.File.Exists(tmpFile))
                    {
                        // n is post-incremented four times, so the chain below names .old1, .old2,
                        // .old3, .old4 and finally .old5.
                        int n = 1;

                        // 古い履歴を順送り
                        string moveFile = GetBakConfigFilePath(n++);
                        // The shift goes deeper only while consecutive backups exist; the first
                        // missing number stops it. With .old1 and .old2 present and .old3 missing:
                        // .old2 moves to .old3, .old1 to .old2, .old to .old1, .xml to .old, and
                        // any .old4 or .old5 stays untouched.
                        if (System.IO.File.Exists(moveFile))
                        {
                            string moveFile1 = GetBakConfigFilePath(n++);
                            if (System.IO.File.Exists(moveFile1))
                            {
                                string moveFile2 = GetBakConfigFilePath(n++);
                                if (System.IO.File.Exists(moveFile2))
                                {
                                    string moveFile3 = GetBakConfigFilePath(n++);
                                    if (System.IO.File.Exists(moveFile3))
                                    {
                                        // n is 5 here, the deepest backup; it is deleted first
                                        // because File.Move throws when the destination already
                                        // exists.
                                        string moveFile4 = GetBakConfigFilePath(n);
                                        if (System.IO.File.Exists(moveFile4))
                                        {
                                            System.IO.File.Delete(moveFile4);
                                        }

                                        // Moves run from the deepest level outward, so each
                                        // destination has just been vacated.
                                        System.IO.File.Move(moveFile3, moveFile4);
                                    }

                                    System.IO.File.Move(moveFile2, moveFile3);
                                }

                                System.IO.File.Move(moveFile1, moveFile2);
                            }

                            System.IO.File.Move(moveFile, moveFile1);
                        }

                        // .old を Move
                        System.IO.File.Move(tmpFile, moveFile);
                    }
                    // .xml を Move
                    System.IO.File.Move(file, tmpFile);
                }

                //--------------------
                // 保存
                using (System.IO.Stream stream = System.IO.File.OpenWrite(file))
                {
                    // OpenWrite does not truncate, but the rotation above has already moved any
                    // existing .xml away, so in the usual path this creates a new file holding
                    // only the fresh XML.
                    using (StreamWriter sw = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
                    {
                        // Serializes the static Instance, which its getter creates with defaults
                        // if nothing has been assigned yet.
                        XmlSerializer s = new System.Xml.Serialization.XmlSerializer(typeof(Settings));
                        s.Serialize(sw, Instance);
                        // Returning inside the using blocks still disposes the writer and stream,
                        // which flushes the XML to disk.
                        return true;
                    }
                }
            }
            catch (System.UnauthorizedAccessException)
            {
            }
            // Only UnauthorizedAccessException is turned into false; other exceptions such as
            // IOException reach the caller. If a failure comes after rotation, the previous
            // settings remain in the .old file.
            return false;
        }
        #endregion
    }
}
