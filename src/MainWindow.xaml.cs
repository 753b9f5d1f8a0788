/*
 * Drives the main window of a trim editor for recorded video. It takes a dropped or chosen encoder
 * log, .ts or .mpg file, or an .mp4 or .mkv file that OpenCvSharp can open, finds the
 * Trim(start,end) text that belongs to it and parses that text into trimList. A log goes through
 * AnalyzeLogFile, which also picks up the source path, an optional temporary decode file and the
 * CM detail lines. A video goes through SetTsFileInfo, which falls back to an existing .trim.avs,
 * then a .keyframe file, then a whole-file range. SetTSInfo then fills the info box and starts the
 * async thumbnail read, access-speed test and end-frame scan, which coordinate through the
 * IsNowThumbAccess, NowAccessTest and IsViewerWindowOpened flags. Editing happens in the modal
 * ViewerWindow, whose results flow back into trimList, the Trim text box and Settings.Instance;
 * saving writes the .trim.avs with a .bak copy and then moves or deletes related files as the
 * settings direct.
 */
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using OpenCvSharp.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

namespace TrimViewer
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        //GDIオブジェクト開放用
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Working list of trim ranges. MakeTrimRangeFromText rebuilds it from the Trim text box,
        /// and the whole-file fallback and the end-frame scan each build it as a single range. It
        /// is handed to the viewer, which writes its edited ranges back into it. Its first entry's
        /// Start is the frame shown as the thumbnail.
        /// </summary>
        public List<TrimRange> trimList;
        /// <summary>
        /// Snapshot of trimList rebuilt by TrimListBackup after each parse, generation or save. The
        /// viewer receives it unshifted as its backup list, and after a cancelled viewer session
        /// that had saved, the Trim text is rebuilt from it.
        /// </summary>
        public List<TrimRange> trimListBackup;
        /// <summary>
        /// Numbered detail lines read from the CM detail section of the log, each holding the line
        /// text and its leading number. The viewer's info panel is filled from it, and the panel is
        /// switched off when it is empty.
        /// </summary>
        public List<CmInfo> cmInfoList;

        /// <summary>
        /// Path of i0.mpg inside the temporary folder named in the log, or empty when the log names
        /// no such folder or the file is missing. While it is set and the file still exists, it
        /// replaces the source video for the info box, thumbnails, the speed test and the viewer.
        /// </summary>
        private string tempDecodeFileName;
        /// <summary>
        /// Folder of tempDecodeFileName. Both are set and cleared together. After a save this
        /// folder may be sent to the Recycle Bin, deleted or moved, depending on TempMoveSelect.
        /// </summary>
        private string tempDecodeDirectoryName;

        /// <summary>
        /// Minimal ICommand behind the keyboard shortcuts registered in the constructor. It can
        /// always execute and only invokes ExecuteDelegate.
        /// </summary>
        public class WindowCommand : ICommand
        {
            private MainWindow _window;

            /// <summary>
            /// Action run by Execute. It must be set before the shortcut fires, because a null
            /// delegate makes Execute throw InvalidOperationException.
            /// </summary>
            public Action ExecuteDelegate { get; set; }

            public WindowCommand(MainWindow window)
            {
                _window = window;
            }

            /// <summary>
            /// Always returns true, so none of the bound shortcuts is ever shown or treated as
            /// disabled.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                return true;
            }

            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                if (ExecuteDelegate != null)
                {
                    ExecuteDelegate();
                }
                else
                {
                    throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Set for the duration of the TSAccessCheck sampling loop. A second test that starts while
        /// it is set is refused with -1 and a warning, instead of opening another capture on the
        /// same file.
        /// </summary>
        private bool NowAccessTest = false;

        /// <summary>
        /// Dark-mode brush for the text-box backgrounds, applied by CheckDarkMode.
        /// </summary>
        private System.Windows.Media.SolidColorBrush brushesTextBackGround = new System.Windows.Media.SolidColorBrush(
              System.Windows.Media.Color.FromArgb(0xFF, 0x1f, 0x1f, 0x1f));
        /// <summary>
        /// Dark-mode foreground for text boxes, the window, labels and check boxes.
        /// </summary>
        private System.Windows.Media.SolidColorBrush brushesTextForeGround = new System.Windows.Media.SolidColorBrush(
              System.Windows.Media.Color.FromArgb(0xFF, 0xf5, 0xf5, 0xf5));
        /// <summary>
        /// Dark-mode background for the window itself and the status bar.
        /// </summary>
        private System.Windows.Media.SolidColorBrush brushesGroupBoxBackGround = new System.Windows.Media.SolidColorBrush(
              System.Windows.Media.Color.FromArgb(0xFF, 0x42, 0x42, 0x42));

        /// <summary>
        /// Save state exchanged with the viewer. It is passed in before the viewer opens, read back
        /// when it closes and cleared by DispReset. UpdateTrimString uses it to choose the saved
        /// colouring when there are no unsaved changes.
        /// </summary>
        private bool IsAvsSaveFlag = false;

        /// <summary>
        /// Busy flag shared by both thumbnail updates and TrimAvsSave. While a thumbnail read holds
        /// it, any other update or save only logs a wait message and plays a sound. Every exit path
        /// taken after the flag is set clears it again.
        /// </summary>
        private bool IsNowThumbAccess = false;

        private const int VideoCaptureFrameCount_PAD = 1;
        #region コンストラクタ
        /// <summary>
        /// Creates the three lists before any handler can touch them. It binds Ctrl+L (log dialog),
        /// Ctrl+T (video dialog), Ctrl+S (save), Ctrl+W (viewer) and Ctrl+O (options) as
        /// WindowCommand key bindings, then restores geometry and options from the config file.
        /// </summary>
        public MainWindow()
        {
            // Must run first, because LoadFromConfig and the handlers write to named controls that
            // only exist after the XAML is loaded.
            this.InitializeComponent();

            // リスト初期化
            trimList = new List<TrimRange>();
            trimListBackup = new List<TrimRange>();
            cmInfoList = new List<CmInfo>();


            // ウィンドウインスタンスを作成する
            var window = this;
            // 入力バインディングを作成し、ウィンドウに登録する
            window.InputBindings.Add(new KeyBinding(
                new WindowCommand(window) { ExecuteDelegate = LogDialog_WinForm },
                new KeyGesture(Key.L, ModifierKeys.Control)));
            window.InputBindings.Add(new KeyBinding(
                new WindowCommand(window) { ExecuteDelegate = TsDialog_WinForm },
                new KeyGesture(Key.T, ModifierKeys.Control)));
            window.InputBindings.Add(new KeyBinding(
                new WindowCommand(window) { ExecuteDelegate = TrimAvsSave},
                new KeyGesture(Key.S, ModifierKeys.Control)));
            window.InputBindings.Add(new KeyBinding(
                new WindowCommand(window) { ExecuteDelegate = OpenViewerWindow },
                new KeyGesture(Key.W, ModifierKeys.Control)));
            window.InputBindings.Add(new KeyBinding(
                new WindowCommand(window) { ExecuteDelegate = OpenOptionWindow },
                new KeyGesture(Key.O, ModifierKeys.Control)));

            // 設定ファイル読み込み
            LoadFromConfig();
        }
        #endregion

        #region 内部使用関数

        #region ステータス表示
        //ステータス表示
        private void WriteLog(string mess)
        {
            // Replaces the status bar text; nothing is appended or kept, so each call overwrites
            // the previous message.
            StatusLabel.Content = mess;
        }
        #endregion
        #region カット情報数を表示
        /// <summary>
        /// Shows the number of parsed trim ranges, counting a null list as zero. The whole box is
        /// overwritten, including any CM detail count that AnalyzeLogFile appended to it.
        /// </summary>
        private void TrimInfoUpdate()
        {
            int max = 0;
            if (trimList != null)
            {
                max = trimList.Count;
            }
            TextBoxTrimInfo.Text = "Trim Area: " + max.ToString();
        }
        #endregion
        #region バージョン表示更新
        /// <summary>
        /// Reads the product name and file version from the running assembly's file, shows them in
        /// the status bar, and is called once the window content has rendered.
        /// </summary>
        private void VerUpdate()
        {
            var asm = Assembly.GetExecutingAssembly();
            var version = FileVersionInfo.GetVersionInfo(asm.Location);
            string ver = version.ProductName + " ver " + version.FileVersion + "c";
            WriteLog(ver + " for 0.9.1.4 log(shift_jis)");
        }
        #endregion

        /// <summary>
        /// Runs after the first render. It shows the version and moves the caret to the end of the
        /// bias box, so that typed digits append to the existing value.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            VerUpdate();
            TextBoxBiasNum.SelectionStart = TextBoxBiasNum.Text.Length;
        }

        #region 設定ファイルを読み込んでウィンドウサイズ/場所等を再現
        // コンフィグファイル系関数
        private bool LoadFromConfig()
        {
            // コンフィグファイルの取得
            string configFilename = Settings.GetConfigFilePath();

            // 通知ファイルのパスを生成、表示
            string configNoticeFilePath = Regex.Replace(Process.GetCurrentProcess().MainModule.FileName, ".exe", ".notice", RegexOptions.IgnoreCase);
            // A file named like the executable with .notice in place of .exe is shown in the log
            // box when present. Read errors are ignored so that startup always continues.
            if (File.Exists(configNoticeFilePath))
            {
                try
                {
                    using (StreamReader sr = new StreamReader(configNoticeFilePath))
                    {
                        string textstr = sr.ReadToEnd();
                        TextBoxLog.Text = textstr;
                    }
                }
                catch
                {

                }
            }

            // 存在しない場合は初期化して終了
            if (!File.Exists(configFilename))
            {
                // With no config file yet, defaults are installed in Settings.Instance so later
                // code never reads a null instance. The window keeps its XAML geometry and the
                // method reports false.
                Settings.Instance = new Settings();
                TextBoxLog.Text += "\r\n設定ファイル見つかりませんでした:\r\n" + configFilename;
                return false;
            }

            // 読み込みチェック
            var set = Settings.ReadConfig();
            // ReadConfig returns null when reading fails. One retry follows a 500 ms wait that
            // blocks the UI thread. If the second read also fails, Settings.Instance is not
            // assigned here and the window keeps its XAML geometry.
            if (set == null) {
                // 何かの原因でアクセスが出来なかった場合のリトライ処理
                TextBoxLog.Text = "設定読み込みリトライ:\r\n" + configFilename;
                System.Threading.Tasks.Task.Delay(500).Wait();

                // リトライチェック
                set = Settings.ReadConfig();
                if (set == null)
                {
                    Settings.GetConfigFilePath();
                    TextBoxLog.Text += "\r\n設定ファイルの読み込みに失敗しました。";
                    TextBoxLog.Text += "\r\n一度終了して、再度表示される場合は設定ファイルを手動で削除してください<m(__)m>";
                    return false;
                }
            }
            // From here the loaded object is the shared instance that every other method reads and
            // that SaveToConfig writes.
            Settings.Instance = set;

            // コントロール配置
            if (set.MainPosY >= 0 && (set.MainPosY + set.MainHeight) < SystemParameters.VirtualScreenHeight)
            {
                this.Top = set.MainPosY;
            }
            if (set.MainPosX >= 0 && (set.MainPosX + set.MainWidth) < SystemParameters.VirtualScreenWidth)
            {
                this.Left = set.MainPosX;
            }
            // A saved size is applied only when it is positive and no larger than the work area,
            // so a size saved on a larger monitor is dropped and the XAML size is kept.
            if (set.MainHeight > 0)
            {
                if (set.MainHeight <= SystemParameters.WorkArea.Height)
                {
                    this.Height = set.MainHeight;
                }
            }
            if (set.MainWidth > 0)
            {
                if (set.MainWidth<= SystemParameters.WorkArea.Width)
                {
                    this.Width = set.MainWidth;
                }
            }
            // Columns 0 and 2 get star weights taken from the pixel widths stored by SaveToConfig,
            // so their proportion, not their exact size, is restored.
            LayoutRoot.ColumnDefinitions[0].Width = new GridLength(set.MainDivLeft, GridUnitType.Star);
            LayoutRoot.ColumnDefinitions[2].Width = new GridLength(set.MainDivLog, GridUnitType.Star);

            // Maximizing is deferred to Loaded. The Top, Left, Width and Height set above stay as
            // the restore bounds for the normal window state.
            if (set.WindowMaximized)
            {
                this.Loaded += (o, e) => { this.WindowState = System.Windows.WindowState.Maximized; };
            }
            // Setting the checkbox can raise its Checked handler, which only writes the same value
            // back into the setting.
            CheckBoxAutoSave.IsChecked = Settings.Instance.IsAutoSave;

            // The stored version string is compared with this build's product and file version. A
            // difference is flagged in the status bar, and the new value reaches disk with the
            // next config write.
            var asm = Assembly.GetExecutingAssembly();
            var version = FileVersionInfo.GetVersionInfo(asm.Location);
            string ver = version.ProductName + " ver " + version.FileVersion;
            if (ver != Settings.Instance.Version)
            {
                WriteLog("【VerUP! CheckOption】>> " + ver);
            }
            Settings.Instance.Version = ver;

            CheckDarkMode();
            return true;
        }
        #endregion

        #region ダークモード更新
        /// <summary>
        /// Applies the dark brushes to the listed text boxes, labels and check boxes, the window
        /// and the status bar. It does nothing when the option is off, and its only caller is
        /// LoadFromConfig, so the choice takes effect at startup.
        /// </summary>
        private void CheckDarkMode()
        {
            if (!Settings.Instance.IsDarkMode) return;

            // 入力欄は文字用の配色、背後のウインドウはグループボックス用の背景
            foreach (var tb in new TextBox[] { TextBoxTrimAvs, TextBoxTrimAvsOld, TextBoxTrimInfo, TextBoxBiasNum, TS_Info, TextBoxLog })
            {
                tb.Background = brushesTextBackGround;
                tb.Foreground = brushesTextForeGround;
            }
            this.Background = brushesGroupBoxBackGround;
            StatusLog.Background = brushesGroupBoxBackGround;
            // ファイル名の行は継承、ラベル・チェックボックスは個別に明るい文字色
            this.Foreground = brushesTextForeGround;
            foreach (var c in new Control[] { labelTsTest, StatusLabel, CheckBoxAutoSave, CheckBoxUseBias })
            {
                c.Foreground = brushesTextForeGround;
            }
        }
        #endregion
        #region コンフィグ更新出力---------------------------------------
        /// <summary>
        /// Copies window state and layout into Settings.Instance and writes the config file. The
        /// maximized flag is read first, and then the window is set to Normal so that Top, Left,
        /// Width and Height record the restore bounds rather than the maximized ones. As a side
        /// effect, a maximized window is restored to normal on every save.
        /// </summary>
        private void SaveToConfig()
        {
            // ウィンドウ情報取得
            Settings.Instance.WindowMaximized = (this.WindowState == System.Windows.WindowState.Maximized);
            this.WindowState = System.Windows.WindowState.Normal;
            Settings.Instance.MainPosY = this.Top;
            Settings.Instance.MainPosX = this.Left;
            Settings.Instance.MainHeight = this.Height;
            Settings.Instance.MainWidth = this.Width;

            // ActualWidth stores pixel widths; LoadFromConfig later reuses them as star weights,
            // which keeps the ratio between the columns.
            Settings.Instance.MainDivLeft = LayoutRoot.ColumnDefinitions[0].ActualWidth;
            Settings.Instance.MainDivLog = LayoutRoot.ColumnDefinitions[2].ActualWidth;

            if (Settings.WriteConfig())
            {
                WriteLog("Option saved");
             }
            else
            {
                WriteLog("Option save error");
            }
        }
        #endregion
        private bool IsChangeTrim = false;
        #region 終了時に呼ばれる関数
        /// <summary>
        /// With unsaved trim changes the user must confirm closing. Cancel keeps the window open
        /// and also skips the auto-save. The IsBeep option only switches the dialog icon between
        /// Question and None. Settings are written on close only when auto-save is on.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (IsChangeTrim)
            {
                MessageBoxResult res;
                if (Settings.Instance.IsBeep)
                {
                    res = MessageBox.Show("終了してもいいですか？", "Trim変更後、保存されていない可能性があります", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                else
                {
                   res = MessageBox.Show("終了してもいいですか？", "Trim変更後、保存されていない可能性があります", MessageBoxButton.OKCancel, MessageBoxImage.None, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                if (res == MessageBoxResult.Cancel)
                {
                    // Returning here as well as cancelling means nothing is written to the config
                    // when the user backs out.
                    e.Cancel = true;
                    return;
                }

            }

            if (Settings.Instance.IsAutoSave)
            {
                SaveToConfig();
            }
        }
        #endregion

        #region 自動保存
        /// <summary>
        /// Both auto-save handlers only change the in-memory flag. The value reaches disk with the
        /// next config write, which on close happens only when the flag is true.
        /// </summary>
        private void CheckBoxAutoSave_Checked(object sender, RoutedEventArgs e)
        {
            Settings.Instance.IsAutoSave = true;
        }

        private void CheckBoxAutoSave_Unchecked(object sender, RoutedEventArgs e)
        {
            Settings.Instance.IsAutoSave = false;

        }
        #endregion
        #region 設定保存
        /// <summary>
        /// Writes the config immediately, whatever the auto-save setting is.
        /// </summary>
        private void OptionSaveButton_Click(object sender, RoutedEventArgs e)
        {
             SaveToConfig();
        }
        #endregion
        #region ドラッグ&ドロップレベルの低減
        private void Window_PreviewDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop, true) == true)
            {
                // ドラッグされたものはファイルです。

                // ドラッグ中のマウスのカーソルを変更します。
                //（ドロップ可能であることがユーザーに伝わるようにする）
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                // ドラッグされたものはファイルではありません。

                // ドラッグ中のマウスのカーソルを変更します。
                //（ドロップ不可能であることがユーザーに伝わるようにする）
                e.Effects = DragDropEffects.None;
            }

            // イベントハンドラでイベント処理が完了したことを表明します。
            // 他のイベントハンドラでこのイベントが処理されることはありません。
            e.Handled = true;
        }
        #endregion
        #region スピン値変更関数
        private void TextBoxBiasNum_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            TextBoxNumericInputProc(sender, e);
        }
        /// <summary>
        /// Filters typed input for the signed bias box. A typed minus never inserts text; it
        /// toggles the sign instead. '-' or '-0' becomes '0', any text that parses to 0 becomes a
        /// lone '-', and any other value loses its minus or gains a leading one, with the caret
        /// adjusted to stay beside the same digit. Other input is dropped when the box is full,
        /// when it is typed before a leading minus, or when the resulting text contains a character
        /// other than digits, dot or minus.
        /// </summary>
        private void TextBoxNumericInputProc(object sender, TextCompositionEventArgs e)
        {
            if (sender is TextBox == false)
            {
                return;
            }
            TextBox tb = (TextBox)sender;

            // 半角英数字のみ入力できるイベント処理
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9.-]+");

            int val;
            // Text that does not parse (empty, a lone '-', or too long) counts as 0. This matters
            // twice below: a zero value makes the minus key produce '-', and it makes the regex
            // check only the typed characters.
            val = int.TryParse(tb.Text, out val) ? val : 0;
            int selectLeft = tb.SelectionStart;

            if (e.Text == "-")
            {
                if (tb.Text == "-" || tb.Text == "-0")
                {
                    tb.Text = "0";
                    tb.SelectionStart = 1;
                    e.Handled = true;
                }
                else if (val == 0)
                {
                    tb.Text = "-";
                    tb.SelectionStart = 1;
                    e.Handled = true;
                }
                else
                {
                    // Removing the sign shifts the caret one place left, and prepending it shifts
                    // the caret one place right, so the caret stays next to the digit it was
                    // beside.
                    if (tb.Text.IndexOf("-") >= 0)
                    {
                        tb.Text = tb.Text.Replace("-", "");
                        if (selectLeft > 0)
                        {
                            tb.SelectionStart = selectLeft - 1;
                        }
                    }
                    else
                    {
                        tb.Text = "-" + tb.Text;
                        tb.SelectionStart = selectLeft + 1;
                    }
                    e.Handled = true;
                }
                return;
            }
            // At most 9 digits, or 10 characters with the sign, which keeps the value inside int
            // range. Input into a value already that long is swallowed.
            int maxLength = 8;
            if (tb.Text.IndexOf("-") >= 0)
            {
                maxLength = 9;
            }
            // The selected length is subtracted because typing replaces the selection. '123456789'
            // with nothing selected gives 9 > 8 and the key is swallowed; the same text with 2
            // characters selected gives 7 and is accepted.
            if (tb.Text.Length - tb.SelectionLength > maxLength)
            {
                e.Handled = true;
                return;
            }
            // A caret at position 0 in a negative number would put digits in front of the sign, so
            // that input is dropped with the error sound.
            if (tb.Text.IndexOf("-") >= 0 && tb.SelectionStart < 1)
            {
                SoundPlayErrorAsync();
                e.Handled = true;
                return;
            }

            // When the current value is 0, only the typed text is checked; otherwise the current
            // text plus the typed text is checked. The regex matches any run of characters other
            // than digits, dot and minus, so a match marks the input handled and it is dropped.
            string conStr;
            if (val == 0)
            {
                conStr = e.Text;
            }
            else
            {
                conStr = tb.Text + e.Text;
            }
            e.Handled = regex.IsMatch(conStr);
            return;
        }
        #endregion

        #region バイアス指定の処理
        /// <summary>
        /// The bias box is enabled only while this checkbox is on; CallViewerWindow reads the bias
        /// only in that state.
        /// </summary>
        private void CheckBoxUseBias_Unchecked(object sender, RoutedEventArgs e)
        {
            TextBoxBiasNum.IsEnabled = false;
        }

        /// <summary>
        /// Checking the box focuses the bias field and seeds '0' when it is empty, so the
        /// text-change normaliser starts from a number and the caret sits after it.
        /// </summary>
        private void CheckBoxUseBias_Checked(object sender, RoutedEventArgs e)
        {
            TextBoxBiasNum.IsEnabled = true;
            TextBoxBiasNum.Focus();
            if (TextBoxBiasNum.Text == "")
            {
                TextBoxBiasNum.Text = "0";
                TextBoxBiasNum.SelectionStart = TextBoxBiasNum.Text.Length;
            }
        }

        /// <summary>
        /// Normalises the box after every change by parsing it as int and writing back the
        /// canonical form: '007' becomes '7', and unparsable text becomes '0'. A lone '-' is left
        /// alone so a negative number can still be typed. The caret keeps its distance from the
        /// end: for '007' with the caret at 3, selectRightValue is 0, and the new length 1 is
        /// greater than 0, so the caret moves to 1.
        /// </summary>
        private void TextBoxNumericInputTextChangeProc(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox == false)
            {
                return;
            }

            TextBox tb = (TextBox)sender;

            int result;
            result = int.TryParse(tb.Text, out result) ? result : 0;
            int selectLeft = tb.SelectionStart;
            int oldLength = tb.Text.Length;
            int selectRightValue = oldLength - selectLeft;
            if (tb.Text != "-")
            {
                string text = result.ToString();
                int newLength = text.Length;

                tb.Text = text;
                if (newLength != oldLength && newLength > selectRightValue)
                {
                    tb.SelectionStart = newLength - selectRightValue;
                }
                // A negative value never leaves the caret before the sign, which matches the rule
                // in the input filter.
                if (result < 0 && tb.SelectionStart < 1)
                {
                    tb.SelectionStart = 1;
                }
            }
        }

        private void TextBoxBiasNum_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBoxNumericInputTextChangeProc(sender, e);
        }
        #endregion

        #region 初期化処理
        /// <summary>
        /// Clears every text box, the CM and trim lists, the temporary-decode paths and the save
        /// flag, then draws the blank thumbnail and disables the viewer button. It runs before each
        /// new drop or dialog selection so that nothing from the previous file carries over into
        /// the next.
        /// </summary>
        private void DispReset()
        {
            TextBoxLog.Text = "";
            TextBoxLogName.Text = "";
            TextBoxAvsName.Text = "";
            TextBoxTsName.Text = "";
            TextBoxTrimInfo.Text = "";
            labelTsTest.Content = "";
            TS_Info.Text = "";
            TextBoxTrimAvs.Text = "";
            TextBoxTrimAvsOld.Text = "";
            CheckBoxUseBias.IsChecked = false;
            TextBoxBiasNum.Text = "";

            cmInfoList.Clear();
            trimList.Clear();

            tempDecodeFileName = "";
            tempDecodeDirectoryName = "";
            IsAvsSaveFlag = false;
            // Thumb_clear(true) draws the plain image, and it also clears the info box and focuses
            // the log box.
            Thumb_clear(true);
            BtnOpenViewerWindow.IsEnabled = false;
            WriteLog("表示初期化");
        }
        #endregion

        #region ドロップ処理
        /// <summary>
        /// Resets the display and then walks the dropped paths, acting on the first one it
        /// recognises. A path containing '-enc.log' or '.txt' is loaded as a log, an extension
        /// containing '.ts' or '.mpg' is loaded as a source video, and '.mp4' or '.mkv' is loaded
        /// only when OpenCvSharp can open it. Paths that match nothing are skipped. When no log was
        /// found and no video was loaded, the read-error thumbnail, an asterisk sound and a status
        /// message report it.
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                return;
            }

            // The reset happens before the path list is read, so even a drop that yields no usable
            // file clears the current one.
            DispReset();
            // ドロップされたファイル名を配列に格納して表示
            var s = (string[])e.Data.GetData(DataFormats.FileDrop, false);

            // ファイルを全て取得できなかった
            if (s == null)
            {
                WriteLog("not found: name list");
                return;
            }
            bool logFind = false;
            foreach (var i in s)
            {
                //ログファイルのパスが指定されていた場合
                if (i.LastIndexOf("-enc.log") >= 0 || i.LastIndexOf(".txt") >= 0)
                {
                    TextBoxLogName.Text = i;
                    logFind = true;
                    WriteLog("find: " + i + " /" + i.LastIndexOf("-enc.log") + " /" + i.LastIndexOf(".txt"));
                    // A log that fails to load ends the search. logFind is already true, so the
                    // not-found report below is skipped.
                    if (!SetLogFileInfo(i))
                    {
                        break;
                    }
                    return;
                }
                if (Path.GetExtension(i).LastIndexOf(".ts") >= 0 || Path.GetExtension(i).LastIndexOf(".mpg") >= 0)
                {
                    SetTsFileInfo(i);
                    BtnOpenViewerWindow.IsEnabled = true;
                    return;
                }
                if (Path.GetExtension(i).LastIndexOf(".mp4") >= 0 || Path.GetExtension(i).LastIndexOf(".mkv") >= 0)
                {
                    try
                    {
                        // Containers are accepted only when a capture actually opens them. A
                        // failed open or an exception moves on to the next dropped path.
                        using (OpenCvSharp.VideoCapture cap = new OpenCvSharp.VideoCapture(i, OpenCvSharp.VideoCaptureAPIs.ANY))
                        {
                            // Determine if the connection succeeded
                            if (cap != null)
                            {
                                if (cap.IsOpened())
                                {
                                    SetTsFileInfo(i);
                                    BtnOpenViewerWindow.IsEnabled = true;
                                    return;
                                }
                            }
                        }
                    }
                    catch
                    {
                        WriteLog("[OpenCVSharp.VideoCapture] open error: " + i);
                    }
                }
            }
            if (!logFind)
            {
                SystemSounds.Asterisk.Play();
                Thumb_clear(false);
                WriteLog("not found: LOGS and .TS(.mpg)");
            }
            // Briefly making the window topmost and then focusing it brings it to the front after
            // the drop.
            Topmost = true;
            Focus();
            Topmost = false;
        }
        #endregion
        #region ログファイル解析
        /// <summary>
        /// Reads the log in Shift_JIS or UTF-8 according to UseUTF8_Log, shows it, and scans it
        /// line by line until the TrimAVS section has been handled. Along the way it collects error
        /// lines (when IsErrCheck is on), the temporary decode folder, and the input path. The
        /// input path is resolved to the source file or a copy in its succeeded or failed
        /// subfolder, and it gives the .trim.avs name. From the TrimAVS section it takes the next
        /// line as the trim text and the following detail lines into cmInfoList. It returns true
        /// only when a trim line was read; the collected errors are shown in one dialog afterwards.
        /// </summary>
        private bool AnalyzeLogFile(string logpath)
        {
            bool outFlag = false;
            // Both temp paths are cleared first, so a log without a temporary-folder line leaves
            // them empty and later code falls back to the source file.
            tempDecodeFileName = "";
            tempDecodeDirectoryName = "";
            // Error lines are gathered during the scan and reported together at the end, so a
            // noisy log produces one dialog instead of many.
            List<string> errorInfo = new List<string>();

            if (File.Exists(logpath))
            {
                try
                {
                    string codeStr = "Shift_JIS";
                    // Any non-zero UseUTF8_Log selects UTF-8; zero keeps Shift_JIS.
                    if (Settings.Instance.UseUTF8_Log != 0)
                    {
                        codeStr = "utf-8";
                    }
                    // Registering the code-pages provider makes Shift_JIS available on .NET
                    // runtimes that ship only Unicode encodings by default.
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    using (StreamReader sr = new StreamReader(logpath, Encoding.GetEncoding(codeStr)))
                    {
                        string textstr = sr.ReadToEnd();
                        sr.Close();
                        TextBoxLog.Text = textstr;
                        WriteLog("read: " + logpath);

                        // ログ解析
                        string trimtypeCMRankStr = "[CM解析結果 - TrimAVS]";
                        string trimtypeCMRankStrRet = trimtypeCMRankStr + "\r\n";
                        // The header must be followed by CRLF. When that pair is absent, the log
                        // is only displayed, nothing is parsed, and the method returns false.
                        int findex = textstr.IndexOf(trimtypeCMRankStrRet);
                        if (findex < 0)
                        {
                            WriteLog(trimtypeCMRankStr + " 位置が見つかりません");
                        }
                        else
                        {
                            // The caret is placed just after the header. Together with
                            // SelectionLength, which is set when the trim line is read, this
                            // highlights the trim text inside the log box.
                            TextBoxLog.Focus();
                            findex += trimtypeCMRankStrRet.Length;
                            TextBoxLog.SelectionStart = findex;
                            // cnt counts the lines read so far, including lines consumed by
                            // look-ahead, and is used to scroll the log box to the trim line.
                            int cnt = 0;
                            bool eEn = Settings.Instance.IsErrCheck;
                            using (StringReader reader = new StringReader(textstr))
                            {
                                string line;

                                while ((line = reader.ReadLine()) != null)
                                {
                                    cnt++;
                                    // Error filtering is optional. With it off, these lines fall
                                    // through to the path and section checks below, and nothing is
                                    // reported.
                                    if (eEn)
                                    {
                                        // エラー情報切り分け
                                        if (line.IndexOf("[aac @") >= 0 || line.IndexOf("FFMPEG[") >= 0 || line.IndexOf("[error]") >= 0 || line.IndexOf("PTSが戻っています。正しく処理できないかもしれません。") >= 0)
                                        {
                                            errorInfo.Add(line);
                                            continue;
                                        }
                                        // Warnings are collected unless they carry the excluded
                                        // marker text; a collected line skips the remaining checks
                                        // for that line.
                                        if (line.IndexOf("[warn]") >= 0 && line.IndexOf("マッピングのない") < 0)
                                        {
                                            errorInfo.Add(line);
                                            continue;
                                        }
                                        // フォーマット切り替え通知抽出
                                        if (line.IndexOf("[フォーマット切り替え解析]") >= 0)
                                        {
                                            // 次の行と次の次の行を取得
                                            string str1 = reader.ReadLine();
                                            cnt++;
                                            if (str1 == null)
                                            {
                                                break;
                                            }
                                            string str2 = reader.ReadLine();
                                            cnt++;
                                            if (str2 == null)
                                            {
                                                break;
                                            }
                                            if (str2.IndexOf("[CM判定用音声構築]") >= 0)
                                            {
                                                // 音声切替の通知がなければ読み飛ばす
                                                continue;
                                            }

                                            string tempstr = "◆ ログファイルよりフォーマット切替を検出しました\r\n(読取に時間がかかる場合があります)\r\n";
                                            tempstr += "フレーム取得に遅延がある場合は[一時ファイル]を残すことで回避できます\r\n\r\n";
                                            tempstr += "AMT [info] [フォーマット切り替え解析]\r\n";
                                            tempstr += str1 + "\r\n";
                                            tempstr += str2 + "\r\n";
                                            tempstr += "\r\n※ 遅延回避に一時ファイルを使わない場合：\r\nMurdocCutter等で『本編』前後の音声切替位置を切除すると回避できる場合があります\r\n";
                                            errorInfo.Add(tempstr);
                                            continue;
                                        }
                                    }
                                    // The temporary-folder line yields <folder>\i0.mpg. It is kept
                                    // only when that file exists; otherwise both temp fields are
                                    // cleared so that later code uses the source file.
                                    string searchTemp = "一時フォルダ: ";
                                    findex = line.IndexOf(searchTemp);
                                    if (findex >= 0)
                                    {
                                        findex += searchTemp.Length;
                                        tempDecodeFileName = Path.Combine(line.Substring(findex), "i0.mpg");
                                        if (!File.Exists(tempDecodeFileName))
                                        {
                                            tempDecodeFileName = "";
                                            tempDecodeDirectoryName = "";
                                        }
                                        else
                                        {
                                            tempDecodeDirectoryName = Path.GetDirectoryName(tempDecodeFileName);
                                        }
                                    }
                                    else
                                    {
                                        // The input line names the source video. When that file no
                                        // longer exists, the same name is tried in the succeeded
                                        // and then the failed subfolder of its directory before a
                                        // not-found dialog. If neither exists, the original path
                                        // is kept.
                                        searchTemp = "入力: ";
                                        findex = line.IndexOf(searchTemp);
                                        if (findex >= 0)
                                        {
                                            findex += searchTemp.Length;
                                            string tempstr = line.Substring(findex);
                                            if (tempstr != "")
                                            {
                                                try
                                                {
                                                    if (File.Exists(tempstr) == false)
                                                    {
                                                        //--------------------
                                                        //   下位の succeeded フォルダ
                                                        string secondPath = Path.GetDirectoryName(tempstr) + "\\succeeded\\";
                                                        secondPath = Path.Combine(secondPath, Path.GetFileName(tempstr));
                                                        if (File.Exists(secondPath))
                                                        {
                                                            tempstr = secondPath;
                                                        }
                                                        else
                                                        {
                                                            //--------------------
                                                            //   下位の failed フォルダ
                                                            string failedPath = Path.GetDirectoryName(tempstr) + "\\failed\\";
                                                            failedPath = Path.Combine(failedPath, Path.GetFileName(tempstr));
                                                            if (File.Exists(failedPath))
                                                            {
                                                                tempstr = failedPath;
                                                            }
                                                            else
                                                            {
                                                                //--------------------
                                                                //	失敗
                                                                if (Settings.Instance.IsBeep)
                                                                {
                                                                    MessageBox.Show("解析ログのパスにファイルが見つかりません\r\n(解析時の下位succeeded/failedにも見つかりません)\r\n\r\nPATH: " + Path.GetDirectoryName(tempstr) + "\r\nNAME: " + Path.GetFileName(tempstr), "File not found.(移動または削除)", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                                                                }
                                                                else
                                                                {
                                                                    MessageBox.Show("解析ログのパスにファイルが見つかりません\r\n(解析時の下位succeeded/failedにも見つかりません)\r\n\r\nPATH: " + Path.GetDirectoryName(tempstr) + "\r\nNAME: " + Path.GetFileName(tempstr), "File not found.(移動または削除)", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                catch
                                                {
                                                    WriteLog("TS Access error: " + tempstr);
                                                }
                                                // The resolved path becomes the video name even when
                                                // the file is missing. The avs name is derived by
                                                // appending .trim.avs, so a.ts pairs with
                                                // a.ts.trim.avs.
                                                TextBoxTsName.Text = tempstr;
                                                // エンコード設定情報を表示
                                                string fileName = TextBoxAvsName.Text = TextBoxTsName.Text + ".trim.avs";
                                                try
                                                {
                                                    // An existing, non-empty .trim.avs is only shown in
                                                    // the old-trim box with its time stamp. The trim
                                                    // from the log still replaces it, as the dialog
                                                    // states. Read errors here are ignored.
                                                    if (File.Exists(fileName))
                                                    {
                                                        string avsString = "";
                                                        string codeAvsStr = "Shift_JIS";
                                                        if (Settings.Instance.UseUTF8_Avs != 0)
                                                        {
                                                            codeAvsStr = "utf-8";
                                                        }
                                                        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                                                        using (StreamReader sreader = new StreamReader(fileName, Encoding.GetEncoding(codeAvsStr)))
                                                        {
                                                            avsString = sreader.ReadToEnd();
                                                            sreader.Close();
                                                        }
                                                        if (avsString != "")
                                                        {
                                                            string oldInfo = fileName + "\r\nTime: " + File.GetLastWriteTime(fileName).ToString();
                                                            TextBoxTrimAvsOld.Text = "OLD(旧Trim情報ファイル)\r\n" + avsString;

                                                            if (Settings.Instance.IsBeep)
                                                            {
                                                                MessageBox.Show("ログからTrimを再設定します。\r\n" + oldInfo, "すでにTrim情報ファイルが存在します->OLDに表示", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                                                            }
                                                            else
                                                            {
                                                                MessageBox.Show("ログからTrimを再設定します。\r\n" + oldInfo, "すでにTrim情報ファイルが存在します->OLDに表示", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                                                            }
                                                        }
                                                    }
                                                }
                                                catch
                                                {

                                                }
                                            }
                                        }
                                        else if (line.IndexOf(trimtypeCMRankStr) >= 0)
                                        {
                                            // 全範囲Trimの読み込み

                                            line = reader.ReadLine();
                                            // The line after the TrimAVS header is either the trim
                                            // text or, when none was written, the detail header
                                            // itself. In that case a whole-file range is built
                                            // from a frame count and outFlag stays false, so
                                            // SetLogFileInfo does not continue to the video info.
                                            if (line.IndexOf("[CM解析結果 - 詳細]") >= 0)
                                            {
                                                /*
                                                TCMDで、一時ファイルの側面マージンの黒フレームを入れていた場合で
                                                再エンコードの場合ログに『s-dst』が入っていない。
                                                これで処理を続ける場合は、若干、番組の左側にずれる可能性が
                                                あるのでその対応が必要だが、何にせよTrim情報がないとファイルサイズか
                                                らの推定が必要となる。
                                                 */
                                                TextBoxTrimAvsOld.Text = "Trim情報が見つかりませんでした\r\n番組の解像度が変わった場合があります。Murdoc cutter等で録画マージンを切り取ると読める場合があります\r\n全範囲選択情報を仮Trimとして扱います";

                                                string targetTs = "";
                                                // The temporary decode file is preferred over the
                                                // source for counting frames, and a note says so;
                                                // without either file the user is asked to choose
                                                // another one.
                                                if (File.Exists(tempDecodeFileName))
                                                {
                                                    TextBoxTrimAvsOld.Text += "\r\n※一時ファイルからデータを取得します";
                                                    targetTs = tempDecodeFileName;
                                                }
                                                else if (File.Exists(TextBoxTsName.Text))
                                                {
                                                    targetTs = TextBoxTsName.Text;
                                                }
                                                if (targetTs == "")
                                                {
                                                    TextBoxTrimAvsOld.Text = "Trim情報が見つかりませんでした\r\n番組の解像度が変わった場合があります。Murdoc cutter等で録画マージンを切り取ると読める場合があります\r\nTSファイルも見つからない為、別のファイルを選択してください";
                                                }
                                                else
                                                {
                                                    // With true, GetTotalFrameCount replaces the
                                                    // old-trim box with the count and writes Trim(0,
                                                    // count-1-EndSafeMargin) into the Trim box.
                                                    GetTotalFrameCount(targetTs, true);
                                                }

                                            }
                                            else
                                            {
                                                // The trim line goes into the Trim box, its length
                                                // extends the selection started at the header, and
                                                // the log scrolls to it. The next line is then read
                                                // to test for the detail header.
                                                TextBoxTrimAvs.Text = line;
                                                TextBoxLog.SelectionLength = line.Length;
                                                outFlag = true;
                                                TextBoxLog.ScrollToLine(cnt);
                                                line = reader.ReadLine();
                                            }

                                            // Detail lines are collected until an end marker
                                            // appears or a line does not start with a number; each
                                            // line keeps its leading number as No.
                                            if (line.IndexOf("[CM解析結果 - 詳細]") >= 0)
                                            {
                                                while ((line = reader.ReadLine()) != null)
                                                {
                                                    if (line.IndexOf("[PMT更新CM認識]") >= 0
                                                        || line.IndexOf("CM解析完了") >= 0
                                                        || line.IndexOf("[error]") >= 0
                                                        || line.IndexOf("マッチするロゴが見つかりませんでした") >= 0
                                                        || line.IndexOf("Trim情報入力") >= 0
                                                        || line.IndexOf("Trim(") >= 0)
                                                    {
                                                        break;
                                                    }
                                                    int no = GetCmInfoStringToNum(line);
                                                    if (no < 0)
                                                    {
                                                        // 番号が変換できなかったので、検索終了
                                                        break;
                                                    }
                                                    CmInfo cmf = new CmInfo();
                                                    cmf.InfoString = line;
                                                    cmf.No = no;
                                                    cmInfoList.Add(cmf);
                                                }
                                            }

                                            // Reaching the TrimAVS section always ends the scan,
                                            // whether or not a trim line was found.
                                            TextBoxTrimInfo.Text += "CM解析情報: " + cmInfoList.Count.ToString();
                                            // TrimAVSの行を検出したら解析を終了する
                                            break;
                                        }
                                    }
                                }
                            }
                            if (outFlag)
                            {
                                WriteLog("Loaded: LogFile");
                            }
                            else
                            {
                                WriteLog("read: error [CM解析結果 - TrimAVS]が見つかりません");
                            }
                        }
                    }
                }
                catch
                {
                    WriteLog("read error");
                }
                // The first six entries are listed, and a seventh triggers a closing note instead
                // of its own text. For 10 errors the dialog shows the count 10, six lines and the
                // note. IsBeep only switches the dialog icon.
                if (errorInfo.Count > 0)
                {
                    string str = "Error: " + errorInfo.Count.ToString() + "\r\n";
                    int cnt = 0;
                    foreach(string ss in errorInfo)
                    {
                        if (cnt++ > 5)
                        {
                            str += "他。\r\n※エラー個所を切落とす事で読み込める場合があります";
                            break;
                        }
                        str += ss + "\r\n";
                    }
                    if (Settings.Instance.IsBeep)
                    {
                        MessageBox.Show(str, "このTSファイルでは正常に動作できない可能性があります", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    }
                    else
                    {
                        MessageBox.Show(str, "このTSファイルでは正常に動作できない可能性があります", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    }
                }
            }
            return outFlag;
        }
        #endregion
        #region サムネイル関数
        /// <summary>
        /// Draws the text three times in grey, shifted one pixel down, one right and one
        /// diagonally, and then once in the text colour at the original point. This gives the
        /// caption a dark edge that keeps it readable over any frame.
        /// </summary>
        private void MatWriteString(OpenCvSharp.Mat m, int tLeft, int tTop, string mess)
        {
            //輪郭
            OpenCvSharp.Cv2.PutText(m, mess, new OpenCvSharp.Point(tLeft, tTop + 1), OpenCvSharp.HersheyFonts.HersheyPlain, 1, new OpenCvSharp.Scalar(96, 96, 96), 1, OpenCvSharp.LineTypes.AntiAlias);
            OpenCvSharp.Cv2.PutText(m, mess, new OpenCvSharp.Point(tLeft + 1, tTop), OpenCvSharp.HersheyFonts.HersheyPlain, 1, new OpenCvSharp.Scalar(96, 96, 96), 1, OpenCvSharp.LineTypes.AntiAlias);
            OpenCvSharp.Cv2.PutText(m, mess, new OpenCvSharp.Point(tLeft + 1, tTop + 1), OpenCvSharp.HersheyFonts.HersheyPlain, 1, new OpenCvSharp.Scalar(96, 96, 96), 1, OpenCvSharp.LineTypes.AntiAlias);
            //文字色
            OpenCvSharp.Cv2.PutText(m, mess, new OpenCvSharp.Point(tLeft, tTop), OpenCvSharp.HersheyFonts.HersheyPlain, 1, new OpenCvSharp.Scalar(0, 255, 255), 1, OpenCvSharp.LineTypes.AntiAlias);

        }
        /// <summary>
        /// Replaces the thumbnail with a plain 156x88 filled image, captioned 'Read Error' when
        /// isGreen is false, and clears the info box. The Mat is converted through a GDI bitmap to
        /// an HBITMAP; that handle is not managed by the garbage collector, so it is released with
        /// DeleteObject in finally even if the conversion throws.
        /// </summary>
        private void Thumb_clear(bool isGreen)
        {
            int tw = 156;
            int th = 88;
            OpenCvSharp.Mat m = new OpenCvSharp.Mat(th, tw, OpenCvSharp.MatType.CV_8UC3, new OpenCvSharp.Scalar(0, 128, 0));
            OpenCvSharp.Rect r1 = new OpenCvSharp.Rect(0, 0, tw, th);
            OpenCvSharp.Cv2.Rectangle(m, r1, new OpenCvSharp.Scalar(0, 128, 0), 1);

            if (!isGreen)
            {
                int tTop = 16;
                int tLeft = 4;
                // PutText places text by its baseline, so a top value of 16 leaves room for the
                // glyphs above it inside the 88-pixel image.
                MatWriteString(m, tLeft, tTop, "Read Error");
            }

            // using var disposes the GDI+ bitmap when the method ends, after the HBITMAP derived
            // from it has already been deleted.
            using var bitSrc = m.ToBitmap();
            var ip = bitSrc.GetHbitmap();
            try
            {
                TrimTop.Source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ip, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(ip);
            }
            m.Dispose();

            TS_Info.Text = "";
            TextBoxLog.Focus();
        }
        #endregion

        #region ログファイルの設定
        /// <summary>
        /// Log flow: parse the log, turn its trim text into trimList, then load the video info and
        /// thumbnail without a new-trim check, because the trim came from the log. A log without a
        /// trim line returns false and shows nothing more; trim text that yields no range shows the
        /// read-error thumbnail.
        /// </summary>
        private bool SetLogFileInfo(string filename)
        {
            TextBoxLogName.Text = filename;
            if (AnalyzeLogFile(filename))
            {
                if (MakeTrimRangeFromText())
                {
                    SetTSInfo(TextBoxTsName.Text , false);
                    return true;
                }
                else
                {
                    Thumb_clear(false);
                    TS_Info.Text = "Trim Info not found.";
                    return false;
                }
            }
            return false;
        }
        #endregion
        #region ログ参照ファイルのダイアログ
        /// <summary>
        /// Opens the file dialog in the last log folder, or in Documents when none is stored,
        /// prefilled with the current log's file name. Only on OK is the display reset and the log
        /// loaded. The folder is remembered before parsing, so it is kept even if the log then
        /// fails to load.
        /// </summary>
        public void LogDialog_WinForm()
        {
            using (var ofd2 = new System.Windows.Forms.OpenFileDialog())
            {
                //--------------------
                //既存ファイル名を利用
                if (TextBoxLogName.Text != "")
                {
                    ofd2.FileName = Path.GetFileName(TextBoxLogName.Text);
                }
                //--------------------
                // 前回のフォルダを利用
                string folder = Settings.Instance.LastLogDirectory;
                if (folder == "")
                {
                    ofd2.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                }
                else
                {
                    ofd2.InitialDirectory = folder;
                }

                /*	--------------------
                    ファイル ダイアログの表示  */
                ofd2.Filter = "logファイル(*.log;*.txt)|*.log;*.txt|すべてのファイル(*.*)|*.*";
                ofd2.FilterIndex = 1;
                ofd2.Title = "開くファイルを選択してください";
                ofd2.RestoreDirectory = false;
                ofd2.CheckFileExists = true;
                ofd2.CheckPathExists = true;
                // Cancel leaves the current file and the whole display untouched.
                if (ofd2.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    DispReset();
                    Settings.Instance.LastLogDirectory = Path.GetDirectoryName(ofd2.FileName);

                    SetLogFileInfo(ofd2.FileName);
                    BtnOpenViewerWindow.IsEnabled = true;
                }
            }
        }
        #endregion

        #region ファイル情報と設定取得群

        #region 総フレーム数の取得
        /// <summary>
        /// Returns the frame count reported by OpenCvSharp, or -1 with a message and the error
        /// sound when it cannot be read. Any open or read exception leaves the count at 0, which
        /// also gives -1. With isSetAllSelect, it replaces the old-trim box with the count, writes
        /// a whole-file trim, and returns the trimmed end frame instead: 54000 frames with
        /// EndSafeMargin 10 give Trim(0,53989) and the return value 53989.
        /// </summary>
        private int GetTotalFrameCount(string filename, bool isSetAllSelect)
        {
            // Total Frame Count
            int totalFrameCount = 0;
            try
            {
                using (OpenCvSharp.VideoCapture vCap = new OpenCvSharp.VideoCapture(filename ,OpenCvSharp.VideoCaptureAPIs.ANY))
                {
                totalFrameCount = vCap.FrameCount;

                    // Frames under 1080 lines high add a note to the old-trim box, preceded by a
                    // line break when the box already has text.
                    if (vCap.FrameHeight < 1080)
                    {
                        if (TextBoxTrimAvsOld.Text.Length > 0)
                        {
                            TextBoxTrimAvsOld.Text += "\r\n";

                        }
                        TextBoxTrimAvsOld.Text += "◆フレームの高さが1080未満を検出しました。SD映像の場合があります◆\r\n";
                    }
                }
            }
            catch
            {

            }
            if (totalFrameCount <= 0 || totalFrameCount >= int.MaxValue)
            {
                TextBoxTrimAvsOld.Text += "TSファイルからフレームカウント数が読み取れませんでした\r\n番組の解像度が変わった場合があります\r\nMurdoc cutter等で録画マージンを切り取ると読める場合があります";
                SoundPlayErrorAsync();
                return -1;
            }
            if (isSetAllSelect)
            {
                // OLD
                TextBoxTrimAvsOld.Text = "Frame Count: " + totalFrameCount.ToString();
                // 文字列にしてセット
                totalFrameCount = totalFrameCount -1-Settings.Instance.EndSafeMargin;
                TextBoxTrimAvs.Text = "Trim(0," + totalFrameCount.ToString() + ")";

            }

            return totalFrameCount;

        }
        #endregion

        #region TSファイル設定
        /// <summary>
        /// Video flow. It remembers the folder, derives the .trim.avs name and reads the raw frame
        /// count, stopping with false when that count is unreadable. The trim text comes from the
        /// .trim.avs when it exists, or else from a .keyframe file. When that text yields no range,
        /// one range from 0 to the raw count is installed, and the end-frame scan runs either now
        /// or after the speed test, depending on IsTSAccessTest. Finally SetTSInfo loads the info
        /// and the thumbnail.
        /// </summary>
        private bool SetTsFileInfo(string filename)
        {
            // Switching Topmost on and off and then calling Activate brings the window to the
            // front when a file is loaded.
            Topmost = true;
            Topmost = false;
            Activate();
            TextBoxTsName.Text = filename;
            //---------------------------------------------------
            // Trim read test
            if (File.Exists(filename))
            {
                // The folder is remembered before any other check, so the video dialog reopens
                // there even if loading fails.
                Settings.Instance.LastDirectoryTS = Path.GetDirectoryName(filename);
                string trimfilename = TextBoxAvsName.Text = filename + ".trim.avs";
                string codeAvsStr = "Shift_JIS";
                if (Settings.Instance.UseUTF8_Avs != 0)
                {
                    codeAvsStr = "utf-8";
                }

                // 全部選択
                int totalFrameCount = 0;
                // With false, nothing is written to the text boxes unless the count is unreadable;
                // the raw count, without EndSafeMargin, is returned.
                totalFrameCount = GetTotalFrameCount(filename, false);
                if (totalFrameCount < 0)
                {
                    WriteLog("処理を中断します");
                    return false;
                }
                try
                {
                    if (File.Exists(trimfilename))
                    {
                        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                        using (StreamReader sr = new StreamReader(trimfilename, Encoding.GetEncoding(codeAvsStr)))
                        {
                            TextBoxTrimAvs.Text = sr.ReadToEnd();
                            sr.Close();
                        }
                        // An empty .trim.avs leaves the box empty, which sends the flow to the
                        // whole-file fallback below.
                        if (TextBoxTrimAvs.Text != "")
                        {
                            TextBoxTrimAvsOld.Text = "[.ts.trim.avs]ファイルを読み込みました。";
                            WriteLog(".ts.trimavs からTrim情報を読み込みました");
                        }
                    }
                    else
                    {
                        // A .keyframe file is consulted only when no .trim.avs exists; a missing
                        // or empty one leaves the Trim box as it was.
                        LoadKeyframe(filename, totalFrameCount);
                    }
                }
                catch
                {
                    WriteLog("エラー：現在のファイル構成では処理が進められません。");
                }

                // Trimが無い場合は、全選択したものを仮Trimとして表示後にThumb更新を行う。
                bool newTrimCheck = false;
                if (!MakeTrimRangeFromText())
                {
                    // Here the end is the raw frame count, with neither EndSafeMargin nor the
                    // final frame removed. The end-frame scan later replaces it with the last
                    // readable frame when the margin is under 60.
                    TextBoxTrimAvs.Text = "Trim(0," + totalFrameCount.ToString() + ")";

                    // The provisional note appears only when a later end scan can run, which is
                    // the same margin condition MakeNewTrim checks.
                    if (Settings.Instance.EndSafeMargin < 60)
                    {
                        TextBoxTrimAvsOld.Text = "暫定：Trim(0," + totalFrameCount.ToString() + ")\r\nTS Access Test処理の後、終端フレームのスキャンを試みます";
                    }

                    trimList.Clear();
                    TrimRange t = new TrimRange();
                    t.No = 1;
                    t.Start = 0;
                    t.End = totalFrameCount;
                    t.IsChange = true;
                    t.Status = "";
                    t.InitStart = t.Start;
                    t.InitEnd = t.End;
                    trimList.Add(t);
                    // The backup is taken right away, so the viewer has a matching baseline even
                    // when no scan follows.
                    TrimListBackup();
                    TrimInfoUpdate();

                    // Without the speed test, the scan starts immediately; MakeNewTrim is async
                    // void and is not awaited. With the test, newTrimCheck defers the scan until
                    // the thumbnail update has graded the file's read speed.
                    if (!Settings.Instance.IsTSAccessTest)
                    {
                        MakeNewTrim(filename, totalFrameCount);
                    }
                    else
                    {
                        newTrimCheck = true;
                    }
                    WriteLog("全範囲のTrimを生成しました");

                }
                SetTSInfo(filename, newTrimCheck);
                return true;
            }
            return false;
        }
        #endregion
        #region 新規Trim生成
        /// <summary>
        /// Async void, so callers do not wait for it. With EndSafeMargin at 60 or more it only logs
        /// and returns. Otherwise it checks the file and awaits CheckLastFrameAsync from frameNo. A
        /// readable end that differs from frameNo replaces trimList with the single range 0..end
        /// and rewrites the Trim text. From SetTsFileInfo, frameNo is the raw count, for example
        /// 54000; with a margin of 10 the scan begins at 53989, so a readable 53989 differs and the
        /// range becomes 0..53989.
        /// </summary>
        private async void MakeNewTrim(string filename , int frameNo)
        {
            if (Settings.Instance.EndSafeMargin < 60)
            {
                WriteLog("Trim自動生成: 終端マージンが60未満の場合アクセスできる終端フレームをスキャンします");
            }
            else
            {
                WriteLog("Trim自動生成: 全選択");
                return;
            }
            TextBoxTrimAvsOld.Text = "[Trim自動生成](全選択設定) 終端マージン(現在: " + Settings.Instance.EndSafeMargin.ToString() + ")\r\n※1)ぴったり録画(EDCB)した番組は、設定値によって終端が切れる場合があります\r\n※2)一時ファイル利用以外では破損パケットの処理法の違いによりエンコード時に範囲エラーになる場合があります\r\n※3)終端フレームは破損している場合が多いです(フレームの途中でデータが終わっている)";
            bool errFlag = false;
            if (TextBoxTsName.Text == null)
            {
                WriteLog("TSファイルが選択されていません");
                errFlag = true;
            }
            try
            {
                if (File.Exists(filename) == false)
                {
                    WriteLog("TSファイルがありません");
                    errFlag = true;
                }
            }
            catch
            {
                WriteLog("TSファイルへのアクセスに失敗しました");
                errFlag = true;
            }
            if (errFlag)
            {
                SoundPlayErrorAsync();
            }
            else
            {
                // A non-empty status label gets a line break, so the scan's progress is appended
                // below the speed-test result.
                if ((string)labelTsTest.Content != "")
                {
                    labelTsTest.Content = labelTsTest.Content + "\r\n";
                }
                int newEndFrameNo = await CheckLastFrameAsync(filename, frameNo,true);
                // -1 (failure or timeout) and -2 (the viewer opened) leave trimList and the Trim
                // text as they were, but the sound, backup and count refresh below still run.
                if (newEndFrameNo >= 0)
                {
                    if (newEndFrameNo != frameNo)
                    {
                        labelTsTest.Content = labelTsTest.Content + "\r\n※取得した終端でTrimを再生成";
                        TextBoxTrimAvs.Text = "Trim(0," + newEndFrameNo.ToString() + ")";
                        trimList.Clear();
                        TrimRange t = new TrimRange();
                        t.No = 1;
                        t.Start = 0;
                        t.End = newEndFrameNo;
                        t.IsChange = true;
                        t.InitStart = 0;
                        t.InitEnd = newEndFrameNo;
                        t.Status = "";
                        trimList.Add(t);
                    }
                    else
                    {
                        labelTsTest.Content = labelTsTest.Content + "\r\n※終端は初期値のままアクセス可能";
                    }
                }
                SoundPlayAsteriskAsync();
            }
            TrimListBackup();
            TrimInfoUpdate();
        }
        #endregion
        #region Trimの内容をバックアップ
        /// <summary>
        /// Rebuilds trimListBackup from new TrimRange objects, so later edits to entries in
        /// trimList do not change the backup.
        /// </summary>
        private void TrimListBackup()
        {
            trimListBackup.Clear();
            foreach (var t in trimList)
            {
                TrimRange newData = new TrimRange();
                newData.No = t.No;
                newData.Start = t.Start;
                newData.End = t.End;
                newData.IsChange = t.IsChange;
                newData.InitStart = t.Start;
                newData.InitEnd = t.InitEnd;
                trimListBackup.Add(newData);
            }
        }
        #endregion
        #region 時系列Trim生成
        private string KeyframeDivide(string keytext, int totalFrameCount)
        {
            string tempstr = "";
            int cnt = 0;
            using (StringReader reader = new StringReader(keytext))
            {
                string line;
                int tempNo = 0;

                while ((line = reader.ReadLine()) != null)
                {
                    int startFrame;
                    // Lines that do not parse become -1 and are skipped in the same way as zero.
                    startFrame = int.TryParse(line, out startFrame) ? startFrame : -1;
                    if (startFrame > 0)
                    {
                        cnt++;
                        if (tempNo == 0)
                        {
                            tempstr = "Trim(0," + (startFrame - 1).ToString() + ")";
                                tempNo = startFrame;
                        }
                        else
                        {
                            tempstr = tempstr + " ++ Trim(" + tempNo.ToString() + "," + (startFrame - 1).ToString() + ")";
                            tempNo = startFrame;
                        }

                    }
                }
                if (tempNo > 0 && tempNo < totalFrameCount)
                {
                    tempstr = tempstr + " ++ Trim(" + tempNo.ToString() + "," + totalFrameCount.ToString() + ")";

                }
                else if (tempNo == 0)   //数値行は有っても0のみであれば
                {
                    tempstr = "Trim(0," + totalFrameCount.ToString() + ")";

                }
            }
            return tempstr;
        }
        /// <summary>
        /// Reads the numbers as start/end pairs: the 1st and 2nd form the first Trim, the 3rd and
        /// 4th the next, and so on; zero counts as a number here. An odd last number is paired with
        /// totalFrameCount. For 100, 200, 300 and a total of 1000, the result is Trim(100,200) ++
        /// Trim(300,1000); a single 100 gives Trim(100,1000). With no numeric line the result is
        /// empty, and SetTsFileInfo then falls back to the whole-file range.
        /// </summary>
        private string KeyframeSetRange(string keytext, int totalFrameCount)
        {
            string tempstr = "";
            int cnt = 0;
            using (StringReader reader = new StringReader(keytext))
            {
                string line;
                int tempStart = -1;

                while ((line = reader.ReadLine()) != null)
                {
                    int currentFrame;
                    currentFrame = int.TryParse(line, out currentFrame) ? currentFrame : -1;
                    if (currentFrame >= 0)
                    {
                        cnt++;
                        if (tempStart < 0 )
                        {
                            tempStart = currentFrame;
                        }
                        else if (cnt == 2)
                        {
                            tempstr = "Trim(" + tempStart.ToString() + "," + currentFrame.ToString() + ")";
                            tempStart = -1;
                        }
                        else
                        {
                            tempstr = tempstr + " ++ Trim(" + tempStart.ToString() + "," + currentFrame.ToString() + ")";
                            tempStart = -1;
                        }

                    }
                }
                if (tempStart >= 0)
                {
                    if (cnt > 2)
                    {
                        tempstr = tempstr + " ++ Trim(" + tempStart.ToString() + "," + totalFrameCount.ToString() + ")";

                    }
                    else if (cnt == 1)
                    {
                        tempstr = "Trim(" + tempStart.ToString() + "," + totalFrameCount.ToString() + ")";

                    }
                    else if (cnt == 0)   //数値行は有っても0のみであれば
                    {
                        tempstr = "Trim(0," + totalFrameCount.ToString() + ")";

                    }

                }
            }
            return tempstr;
        }
        #endregion

        #region Keyframe解析
        /// <summary>
        /// Looks for a .keyframe file named like the video without its extension, in the same
        /// folder, so a.ts pairs with a.keyframe. It reads the file as UTF-8 and, when the text is
        /// not empty, builds Trim text with KeyframeSetRange (pair mode) or KeyframeDivide (split
        /// mode), according to IsKeyframeRaange. The raw file is shown in the old-trim box, and an
        /// info dialog appears only when IsErrCheck is on. Returns false when the file is missing,
        /// unreadable or empty.
        /// </summary>
        private bool LoadKeyframe(string filename, int totalFrameCount)
        {
            string keyframeName = Path.GetFileNameWithoutExtension(filename) + ".keyframe";
            keyframeName = Path.Combine(Path.GetDirectoryName(filename), keyframeName);

            try
            {
                if (!File.Exists(keyframeName))
                {
                    WriteLog("skip：[.keyframe]はありません");
                    return false;
                }
            }
            catch
            {
                WriteLog("エラー：[.keyframe]のアクセスに失敗しました");
                return false;
            }
            string textstr = "";
            try
            {
                using (StreamReader sr = new StreamReader(keyframeName, Encoding.GetEncoding("utf-8")))
                {
                    textstr = sr.ReadToEnd();
                    sr.Close();
                }
            }
            catch
            {
                WriteLog("エラー：[.keyframe]の読み込みに失敗しました");
            }
            // A read failure leaves textstr empty, so it is handled like an empty file and the
            // method returns false.
            if (textstr != "")
            {

                string oldInfo = keyframeName + "\r\nTime: " + File.GetLastWriteTime(keyframeName).ToString();

                if (Settings.Instance.IsErrCheck)
                {
                    if (Settings.Instance.IsBeep)
                    {
                        MessageBox.Show(".keyframe から Trim を生成します\r\n(※keyframeで分割します)\r\n\r\n" + oldInfo, ".keyframeファイルが見つかりました", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    }
                    else
                    {
                        MessageBox.Show(".keyframe から Trim を生成します\r\n(※keyframeで分割します)\r\n\r\n" + oldInfo, ".keyframeファイルが見つかりました", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    }
                }
                string jlstrim;
                if(Settings.Instance.IsKeyframeRaange)
                {
                    jlstrim = KeyframeSetRange(textstr, totalFrameCount);
                }
                else
                {
                    jlstrim = KeyframeDivide(textstr, totalFrameCount);
                }
                TextBoxTrimAvs.Text = jlstrim;
                TextBoxTrimAvsOld.Text = "[.keyframe](「数値行がない」または「0のみ」の場合は全選択になります)\r\n" + textstr;
                WriteLog(".keyframeからTrimを生成しました");

                return true;
            }
            return false;
        }
        #endregion

        #region TSファイル選択ダイアログ
        /// <summary>
        /// Starts in the last video folder, or in Documents, but a loaded video's folder and name
        /// take precedence. On OK the display is reset and the file goes through SetTsFileInfo;
        /// Cancel changes nothing.
        /// </summary>
        private void TsDialog_WinForm()
        {
            using (var ofd2 = new System.Windows.Forms.OpenFileDialog())
            {
                string folder = Settings.Instance.LastDirectoryTS;
                if (folder == "")
                {
                    ofd2.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                }
                else
                {
                    ofd2.InitialDirectory = folder;
                }

                if (TextBoxTsName.Text != "")
                {
                    ofd2.FileName = Path.GetFileName(TextBoxTsName.Text);
                    ofd2.InitialDirectory = Path.GetDirectoryName(TextBoxTsName.Text);
                }

                /*	--------------------
                    ファイル ダイアログの表示  */
                ofd2.Filter = "動画ファイル(*.ts,*.mpg)|*.ts;*.mpg|すべてのファイル(*.*)|*.*";
                ofd2.FilterIndex = 1;
                ofd2.Title = "開くファイルを選択してください";
                ofd2.RestoreDirectory = false;
                ofd2.CheckFileExists = true;
                ofd2.CheckPathExists = true;
                if (ofd2.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    DispReset();
                    SetTsFileInfo(ofd2.FileName);
                }
            }
        }
        #endregion
        #region TSファイルの情報を取得
        /// <summary>
        /// Opens its own capture on a worker thread and builds the info text: FPS with its x/1001
        /// numerator, frame count, size, and a duration of (FrameCount-1)/Fps in whole seconds. At
        /// 29.97 fps the numerator is round(29.97*1001) = 30000, and 54000 frames give 53999/29.97,
        /// about 1801.8 s, shown as 00:30:01.
        /// </summary>
        async Task<string> GetTsInfoAsync(string TSFileName)
        {
            return await Task.Run(() =>
            {
                string tsinfo = "Complete name : " + TSFileName + "\n";
                // 動画ファイルを開く
                using (OpenCvSharp.VideoCapture vCap = new OpenCvSharp.VideoCapture(TSFileName, OpenCvSharp.VideoCaptureAPIs.ANY))
                {
                    tsinfo += "\n[ VideoCapture API Infomation]";

                    // FPS
                    tsinfo += "\nFPS : " + vCap.Fps.ToString("F3") + " (" + Math.Round(vCap.Fps * 1001).ToString() + "/1001)";
                    // フレーム数取得
                    tsinfo += "\nFrame Count : " + vCap.FrameCount.ToString("#,0");

                    // フレーム横幅取得
                    tsinfo += "\nFrame Width : " + vCap.FrameWidth.ToString();
                    // フレーム高さ取得
                    tsinfo += "\nFrame Height : " + vCap.FrameHeight.ToString();

                    double length_sec = (vCap.FrameCount - 1) / vCap.Fps;
                    TimeSpan length = new TimeSpan(0, 0, (int)length_sec);
                    string length_str = length.ToString(@"hh\:mm\:ss");
                    // フレーム時間
                    tsinfo += "\nDuration : " + length_str;
                }

                return tsinfo;
            });
        }

        /// <summary>
        /// Reads one frame on a worker thread and returns it resized to the thumbnail size. The
        /// frame number is clamped to 0..FrameCount-1-EndSafeMargin and converted to a millisecond
        /// position as frame*1000/Fps; frame 300 at 29.97 fps seeks to about 10010 ms. Any failure
        /// returns an empty Mat, which callers test with Empty().
        /// </summary>
        async Task<OpenCvSharp.Mat> MatReadFrameNoAsync(string TSFileName , int ThumbWidth, int ThumbHeight, int TrimTopNum)
        {
            return await Task.Run(() =>
            {
                OpenCvSharp.Size thumbsize = new OpenCvSharp.Size(ThumbWidth, ThumbHeight);
                OpenCvSharp.Mat inner_m = new OpenCvSharp.Mat();
                try
                {
                    using (OpenCvSharp.VideoCapture vCap = new OpenCvSharp.VideoCapture(TSFileName, OpenCvSharp.VideoCaptureAPIs.ANY))
                    {
                        // 指定したフレーム位置をセット後、フレーム取得
                        if (TrimTopNum < 0)
                        {
                            TrimTopNum = 0;
                        }
                        int EndMaxFrame = vCap.FrameCount-1-Settings.Instance.EndSafeMargin;
                        if (TrimTopNum > EndMaxFrame)
                        {
                            TrimTopNum = EndMaxFrame;
                        }
                        vCap.Set(OpenCvSharp.VideoCaptureProperties.PosMsec, TrimTopNum * 1000 / vCap.Fps);
                        OpenCvSharp.Mat tempm = new OpenCvSharp.Mat();
                        // An empty read (end of stream or a decode failure) leaves inner_m empty,
                        // which callers report as a frame read failure.
                        vCap.Read(tempm);
                        if (tempm != null)
                        {
                            if (tempm.Empty() == false)
                            {
                                OpenCvSharp.Cv2.Resize(tempm, inner_m, thumbsize);
                            }
                        }
                        tempm.Dispose();
                    }
                }
                catch
                {
                }
                return inner_m;
            });
        }
        #endregion
        /// <summary>
        /// Seek-and-read step of the speed test. The frame is clamped to 0..FrameCount-61, which
        /// keeps reads at least 60 frames before the last one whatever EndSafeMargin is. It uses
        /// the caller's capture, so the caller awaits each read before starting the next; the
        /// returned Mat belongs to the caller.
        /// </summary>
        async Task<OpenCvSharp.Mat> GetTestAccessAsync(OpenCvSharp.VideoCapture vCap, int FrameNum)
        {
            return await Task.Run(() =>
            {
                OpenCvSharp.Mat tempm = new OpenCvSharp.Mat();
                if (FrameNum < 0)
                {
                    FrameNum = 0;
                }

                if (FrameNum > vCap.FrameCount - 60-1)
                {
                    FrameNum = vCap.FrameCount - 60-1;

                }
                {
                    vCap.Set(OpenCvSharp.VideoCaptureProperties.PosMsec, FrameNum * 1000 / vCap.Fps);
                    vCap.Read(tempm);
                }

                return tempm;
            });
        }
        /// <summary>
        /// Like GetTestAccessAsync but with no upper clamp, so the end-frame scan can probe frames
        /// right up to the end; negative frames become 0. The caller owns and disposes the returned
        /// Mat.
        /// </summary>
        async Task<OpenCvSharp.Mat> GetTestLastFrameAsync(OpenCvSharp.VideoCapture vCap, int FrameNum)
        {
            return await Task.Run(() =>
            {
                if (FrameNum < 0)
                {
                    FrameNum = 0;
                }

                OpenCvSharp.Mat tempm = new OpenCvSharp.Mat();
                {
                    vCap.Set(OpenCvSharp.VideoCaptureProperties.PosMsec, FrameNum * 1000 / vCap.Fps);
                    vCap.Read(tempm);
                }

                return tempm;
            });
        }
        #region サムネイル処理 TS-Accessテスト
        /// <summary>
        /// Async void; it runs on the UI thread between awaits. It takes the first trim start as
        /// the thumbnail frame, refuses to run while another read holds IsNowThumbAccess, prefers
        /// the temp decode file, and reads and shows the frame. Then, on request, it grades read
        /// speed with TSAccessCheck (only for a .ts extension) and, on request, starts MakeNewTrim
        /// only when the grade is above 1.
        /// </summary>
        private async void UpdateThumbWithAccessTestAndNewTrimCheck(bool isAccessTest , bool isNewTrimCheck)
        {
            int TrimTopNum = GetTrimTopNum();
            if (TrimTopNum < 0)
            {
                return;
            }
            if (IsNowThumbAccess)
            {
                WriteLog("Wait Thumbnail Update.");
                SoundPlayAsteriskAsync();
                return;
            }
            IsNowThumbAccess = true;

            int totalFrameCount = 0;
            // The thumbnail source defaults to the name in the video box and switches to the temp
            // decode file only while that file still exists; an exists check that throws is
            // ignored.
            string thumb_filename = TextBoxTsName.Text;
            // 一時ファイルがあればサムネイル表示に使う
            if (tempDecodeFileName != "")
            {
                try
                {
                    if (File.Exists(tempDecodeFileName))
                    {
                        thumb_filename = tempDecodeFileName;
                    }
                }
                catch
                {

                }
            }

            try
            {
                using (OpenCvSharp.VideoCapture vCap = new OpenCvSharp.VideoCapture(thumb_filename, OpenCvSharp.VideoCaptureAPIs.ANY))
                {
                    // This count already excludes the last frame and EndSafeMargin; TSAccessCheck
                    // and MakeNewTrim both receive this value.
                    totalFrameCount = vCap.FrameCount - 1 - Settings.Instance.EndSafeMargin;

                }
            }
            catch
            {
                labelTsTest.Content = "[サムネイルの取得]\r\nファイルのオープンに失敗しました";
                SoundPlayErrorAsync();
                IsNowThumbAccess = false;
                return;
            }

            int tw = 156;
            int th = 88;

            try
            {
                var m = await MatReadFrameNoAsync(thumb_filename, tw, th, TrimTopNum);

                if (m == null || m.Empty())
                {
                    labelTsTest.Content = "[サムネイルの取得]\r\nフレームの読込に失敗しました";
                    SoundPlayErrorAsync();
                    IsNowThumbAccess = false;
                    return;
                }
                OpenCvSharp.Rect r1 = new OpenCvSharp.Rect(0, 0, tw, th);
                OpenCvSharp.Cv2.Rectangle(m, r1, new OpenCvSharp.Scalar(0, 128, 0), 1);

                using var bitSrc = m.ToBitmap();
                var ip = bitSrc.GetHbitmap();
                try
                {
                    TrimTop.Source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ip, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    DeleteObject(ip);
                }
                m.Dispose();
            }
            catch
            {
                labelTsTest.Content = "[サムネイルの取得]\r\nフレームの取得に失敗しました";
                SoundPlayErrorAsync();
                IsNowThumbAccess = false;
                return;
            }

            // Defaults to 2, so that without a speed test, or for a non-.ts source, the new-trim
            // scan still runs.
            int TestAccessCount = 2;
            if (isAccessTest)
            {
                if (Path.GetExtension(thumb_filename).LastIndexOf(".ts") >= 0)
                {
                    TestAccessCount = await TSAccessCheck(thumb_filename, totalFrameCount);
                }
                else
                {
                    labelTsTest.Content = "※「.ts」ファイル以外が表示ソースです\r\n読込テストをスキップします\r\n";
                }
            }
            if (isNewTrimCheck)
            {
                // Grade 1 (fewer than 2 reads in the sampling window) and -1 (a test already
                // running) skip the scan and add a note instead.
                if (TestAccessCount > 1)
                {
                    MakeNewTrim(thumb_filename, totalFrameCount);
                }
                else
                {
                    if (TextBoxTrimAvsOld.Text.Length != 0)
                    {
                        TextBoxTrimAvsOld.Text += "\r\n";
                    }
                    TextBoxTrimAvsOld.Text += "【AccessTest】の結果速度がかなり遅いためTrim調整をスキップしました\r\n";
                    SoundPlayErrorAsync();
                }
            }
            IsNowThumbAccess = false;
        }
        #endregion
        #region サムネイル処理 フレーム表示のみ
        /// <summary>
        /// Same thumbnail path as the update above, but for an explicit frame number and without
        /// the speed test or scan. A negative frame is ignored silently, and a busy flag makes it
        /// log, play a sound and return.
        /// </summary>
        private async void UpdateThumbFrameNo(int frameNo)
        {
            if (frameNo < 0)
            {
                return;
            }
            if (IsNowThumbAccess)
            {
                WriteLog("Wait Thumbnail Update.");
                SoundPlayAsteriskAsync();
                return;
            }
            IsNowThumbAccess = true;
            string thumb_filename = TextBoxTsName.Text;
            // 一時ファイルがあればサムネイル表示に使う
            if (tempDecodeFileName != "")
            {
                try
                {
                    if (File.Exists(tempDecodeFileName))
                    {
                        thumb_filename = tempDecodeFileName;
                    }
                }
                catch
                {

                }
            }

            int tw = 156;
            int th = 88;
            try
            {
                var m = await MatReadFrameNoAsync(thumb_filename, tw, th, frameNo);

                if (m == null || m.Empty())
                {
                    labelTsTest.Content = "[サムネイルの取得]\r\nフレームの読込に失敗しました";
                    SoundPlayErrorAsync();
                    IsNowThumbAccess = false;
                    return;
                }
                OpenCvSharp.Rect r1 = new OpenCvSharp.Rect(0, 0, tw, th);
                OpenCvSharp.Cv2.Rectangle(m, r1, new OpenCvSharp.Scalar(0, 128, 0), 1);

                using var bitSrc = m.ToBitmap();
                var ip = bitSrc.GetHbitmap();
                try
                {
                    TrimTop.Source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ip, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    DeleteObject(ip);
                }
                m.Dispose();
            }
            catch
            {
                labelTsTest.Content = "[サムネイルの取得]\r\nフレームの取得に失敗しました";
                SoundPlayErrorAsync();
                IsNowThumbAccess = false;
                return;
            }

            IsNowThumbAccess = false;
        }
            #endregion

            #region TSAccessテスト
            /// <summary>
            /// Measures how many random seeks and reads the file serves in about one second. Counts
            /// map to grades: under 2 gives 1, under 8 gives 2, under 16 gives 3, under 30 gives 4,
            /// otherwise 5. It returns -1 when another test is still running, and the default grade
            /// 2 when the file is too short to test. Callers only start the end-frame scan when the
            /// grade is above 1.
            /// </summary>
            private async Task<int> TSAccessCheck(string thumb_filename , int totalFrameCount)
        {
            // A still-running test usually means reads are stalling, so the label asks for a
            // restart instead of starting a second capture.
            if (NowAccessTest)
            {
                labelTsTest.Content = "■■■■■■■■■■■■■■■■■■\r\n前回のTS読込テストが完了していません\r\nTS読込テストで遅延が発生しています\r\n(一時ファイルの利用をお勧めします)\r\n※TrimViewerを再起動してください\r\n■■■■■■■■■■■■■■■■■■";
                SoundPlayErrorAsync();
                return -1;
            }
            // The label colour is reset before each run, since an earlier result may have left it
            // red, brown or blue.
            labelTsTest.Foreground = TextBoxLog.Foreground;
            // フレーム数が少ない場合は計測しない　5分位より以下
            if (totalFrameCount < (30 * 60 * 5))
            {
                labelTsTest.Content = "Skip:サンプル数が少ない\r\n尺が5分未満です";
                return 2;
            }

            labelTsTest.Content = "★ TS読込テスト中(1秒間)\r\n遅い場合->エラー確認を！\r\n";
            // 通知
            int maxFrame = 0;
            if (tempDecodeFileName != "")
            {
                    labelTsTest.Content = labelTsTest.Content + "[一時ファイル読込]";
            }
            else
            {
                labelTsTest.Content = labelTsTest.Content + "[TSファイル読込]";

            }
            // だいたい〇〇fおきにサンプリング
            int addframe = totalFrameCount / 100;
            Random r = new Random();
            addframe = addframe + r.Next(151, 237);
            NowAccessTest = true;
            int cnt = 0;
            using (OpenCvSharp.VideoCapture vCapture = new OpenCvSharp.VideoCapture(thumb_filename, OpenCvSharp.VideoCaptureAPIs.ANY))
            {
                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                sw.Start();
                // Reads continue until 950 ms have passed; a read already in progress then still
                // finishes, so cnt is the number of completed seeks, which is at least one once
                // the loop starts.
                while (sw.ElapsedMilliseconds < (1000-50))
                // 50msecは作業での許容高速化
                {
                    int frame = 1800 + ((cnt + 1) * addframe);
                    if (frame > maxFrame)
                    {
                        maxFrame = frame;
                    }
                    // Past the middle of the file the frame is replaced by a random one between
                    // the middle plus the step and 60 frames before the end, so the second half is
                    // sampled at random positions.
                    if (frame > (totalFrameCount / 2))
                    {
                        frame = r.Next(addframe + (totalFrameCount / 2), totalFrameCount - 60);
                    }
                    OpenCvSharp.Mat tempm = await GetTestAccessAsync(vCapture, frame);

                    // Empty frames count the same as decoded ones; only the number of reads
                    // finished in the time window decides the grade.
                    if (tempm != null)
                    {
                        if (tempm.Empty() == false)
                        {
                            tempm.Dispose();  //適時破棄して不要なメモリを保持しない
                        }
                    }
                    addframe = addframe + r.Next(7, 37);
                    cnt++;
                }
                sw.Stop();
            }
            NowAccessTest = false;
            //TS読込テスト結果通知
            if (cnt<0)
            {
                labelTsTest.Content = "※フレームの取得ができませんでした";
                labelTsTest.Foreground = Brushes.Red;
                SoundPlayErrorAsync();
                return -1;
            }

            if (cnt<2)
            {
                labelTsTest.Content = "※1fの取得に1秒以上かかっています\r\n(OS側でタイムアウトした可能性があり)\r\n※「一時ファイル保存」を検討ください\r\n※この動画の作業をお勧めしません";
                labelTsTest.Foreground = Brushes.Red;
                return 1;
            }
            if (cnt < 8)
            {
                labelTsTest.Content = "bad:非常に遅い\r\n[" + cnt.ToString("#,0") + " f/s]" + "\r\n※「一時ファイル保存」を検討ください";
                labelTsTest.Foreground = Brushes.Red;
                return 2;
            }
            if (cnt < 16)
            {
                labelTsTest.Content = "warn:時間がかかっています\r\n[" + cnt.ToString("#,0") + " f/s]";
                labelTsTest.Foreground = Brushes.Brown;
                return 3;
            }
            if (cnt<30)
            {
                labelTsTest.Content = "ok:ほぼ普通です\r\n[" + cnt.ToString("#,0") + " f/s]";
                labelTsTest.Foreground = TextBoxLog.Foreground;
                return 4;
            }
              labelTsTest.Content = "best:良好\r\n[" + cnt.ToString("#,0") + " f/s]";
            labelTsTest.Foreground = Brushes.Blue;
            return 5;

        }
        #endregion

        #region TSファイル情報取得
        /// <summary>
        /// Async void. A missing file shows the read-error thumbnail and stops. A present temp
        /// decode file takes priority: its info is shown and the thumbnail update is asked for the
        /// access test unconditionally. Otherwise a stale temp path is cleared, the source's info
        /// is read, and the test runs only when IsTSAccessTest is on. The new-trim request is
        /// passed on to the thumbnail update in both cases.
        /// </summary>
        private async void SetTSInfo(string tsFilename ,bool isNewTrimCheck)
        {
            try
            {
                if (File.Exists(tsFilename) == false)
                {
                    Thumb_clear(false);
                    TS_Info.Text = "TS file not found.";
                    return;
                }
            }
            catch
            {
                TS_Info.Text = "TS file: access error";
                return;
            }


            // 一時ファイルを優先してアクセスする
            if (tempDecodeFileName != "")
            {
                if (File.Exists(tempDecodeFileName))
                {
                    TS_Info.Text = "【一時ファイルを優先読み込みします】\n" + await GetTsInfoAsync(tempDecodeFileName);
                    UpdateThumbWithAccessTestAndNewTrimCheck(true, isNewTrimCheck);
                    BtnOpenViewerWindow.IsEnabled = true;
                    return;
                }
                else
                {
                    // A vanished temp file is forgotten, so later thumbnails, moves and the viewer
                    // all use the source.
                    tempDecodeFileName = "";
                    tempDecodeDirectoryName = "";
                }
            }
            // The wait text is shown first and is replaced once the info read finishes on the
            // worker thread.
            TS_Info.Text = "[Read TS Info: "+tsFilename+"]\r\nWait... \r\n";
            TS_Info.Text = await GetTsInfoAsync(tsFilename);
            UpdateThumbWithAccessTestAndNewTrimCheck(Settings.Instance.IsTSAccessTest, isNewTrimCheck);
            BtnOpenViewerWindow.IsEnabled = true;
        }
        #endregion
        #endregion

        #region ファイルダイアログ

        private void BtnOpenLog_Click(object sender, RoutedEventArgs e)
        {
            LogDialog_WinForm();
        }
        private void BtnOpenTs_Click(object sender, RoutedEventArgs e)
        {
            TsDialog_WinForm();
        }
        #endregion

        #region サウンド処理
        /// <summary>
        /// Plays a notification on a worker thread so the UI never waits for audio. It is muted
        /// when IsBeep is off or while the viewer is open. A fixed system wave file is played when
        /// it exists, otherwise the system asterisk sound; playback errors are ignored.
        /// </summary>
        private void SoundPlayAsteriskAsync()
        {
            if (!Settings.Instance.IsBeep)
            {
                return;
            }
            if (IsViewerWindowOpened)
            {
                return;
            }
            Task.Run(() =>
       {
           try
           {
               string soundPath = "C:\\Windows\\Media\\Windows Balloon.wav";
               if (File.Exists(soundPath))
               {
                   SoundPlayer player = new SoundPlayer(soundPath);
                   player.Play();
               }
               else
               {
                   SystemSounds.Asterisk.Play();
               }
           }
           catch
           {

           }
       });
        }
        /// <summary>
        /// Same as the asterisk variant, with the same wave file when present, but its fallback is
        /// the system exclamation sound.
        /// </summary>
        private void SoundPlayErrorAsync()
        {
            if (!Settings.Instance.IsBeep)
            {
                return;
            }
            if (IsViewerWindowOpened)
            {
                return;
            }
            Task.Run(() =>
           {
               try
               {
                   string soundPath = "C:\\Windows\\Media\\Windows Balloon.wav";
                   if (File.Exists(soundPath))
                   {
                       SoundPlayer player = new SoundPlayer(soundPath);
                       player.Play();
                   }
                   else
                   {
                       SystemSounds.Exclamation.Play();
                   }
               }
               catch
               {

               }
           });
        }
        #endregion
        #region 保存処理
        /// <summary>
        /// Moves side files into TempMovePath after a save, creating that folder first if needed.
        /// It moves the log (IsTempLog), the .trim.avs.bak (IsTempBak) and the .keyframe
        /// (IsTempKeyframe), then handles the temp decode folder. A move is skipped when source and
        /// target are the same path, and each failure is swallowed on its own so one locked file
        /// does not stop the rest. Returns the tags of what moved for the status line.
        /// </summary>
        private string TrimAvsMoveToWorkDirectory()
        {
            string moveText = "";
            try
            {
                string move_path = Settings.Instance.TempMovePath;
                if (move_path != "")
                {
                    if (!Directory.Exists(move_path))
                    {
                        Directory.CreateDirectory(move_path);
                        System.Threading.Tasks.Task.Delay(200);
                    }

                    move_path = move_path + "\\";
                    if (Directory.Exists(move_path))
                    {
                        if (Settings.Instance.IsTempLog)
                        {
                            try
                            {
                                if (File.Exists(TextBoxLogName.Text))
                                {
                                    string logPath = Path.Combine(move_path, Path.GetFileName(TextBoxLogName.Text));
                                    if (TextBoxLogName.Text != logPath)
                                    {
                                        // The VisualBasic FileSystem move shows the shell's
                                        // progress and conflict dialogs; a user cancel does
                                        // nothing instead of throwing.
                                        FileSystem.MoveFile(TextBoxLogName.Text, logPath, UIOption.AllDialogs, UICancelOption.DoNothing);
                                        moveText += "Log ";
                                    }
                                    // The log name is cleared whenever the file existed, including
                                    // when it already sat in the target folder.
                                    TextBoxLogName.Text = "";
                                }
                            }
                            catch
                            {

                            }
                        }
                        if (Settings.Instance.IsTempBak)
                        {
                            try
                            {
                                string bakName = TextBoxAvsName.Text + ".bak";
                                if (File.Exists(bakName))
                                {
                                    string bakPath = Path.Combine(move_path, Path.GetFileName(bakName));
                                    if (bakName != bakPath)
                                    {
                                        // The backup is moved with overwrite and without dialogs,
                                        // replacing any older .bak in the target folder.
                                        FileSystem.MoveFile(bakName, bakPath, true);
                                        moveText += "Bak ";
                                    }
                                }
                            }
                            catch
                            {

                            }
                        }
                        if (Settings.Instance.IsTempKeyframe)
                        {
                            //keyframeファイル
                            try
                            {
                                // The .keyframe name is built from the video name in the same way
                                // as in LoadKeyframe: a.ts pairs with a.keyframe in the same
                                // folder.
                                string tsName = TextBoxTsName.Text;
                                string keyframeName = Path.GetFileNameWithoutExtension(tsName) + ".keyframe";
                                keyframeName = Path.Combine(Path.GetDirectoryName(tsName), keyframeName);
                                if (File.Exists(keyframeName))
                                {
                                    string keyframePath = Path.Combine(move_path, Path.GetFileName(keyframeName));
                                    if (keyframeName != keyframePath)
                                    {
                                        FileSystem.MoveFile(keyframeName, keyframePath, UIOption.AllDialogs, UICancelOption.DoNothing);
                                        moveText += "Keyframe ";
                                    }
                                }
                            }
                            catch
                            {

                            }
                        }
                        // The temp decode folder is handled here only when TempMovePath is set and
                        // that folder exists; an empty TempMovePath leaves it untouched even for
                        // trash or delete.
                        moveText = TrimAvsMoveToAmatsukazeTemp(moveText);
                    }
                }
            }
            catch
            {
                WriteLog("エンコード用フォルダへの移動に失敗しました：移動先フォルダが見つかりません");
                SoundPlayErrorAsync();
            }
            return moveText;
        }
        /// <summary>
        /// Handles the temporary decode folder only when one was found in the log, IsTempFile is on
        /// and the folder still exists. TempMoveSelect 1 sends it to the Recycle Bin, 2 deletes it
        /// with all its contents, and 0 or any other value moves it into TempMovePath when that is
        /// set. A tag for the action is appended to move_mess, which is returned.
        /// </summary>
        private string TrimAvsMoveToAmatsukazeTemp(string move_mess)
        {
            if (tempDecodeDirectoryName != "")
            {
                // 一時フォルダの処理(ゴミ箱/削除/移動)
                if (Settings.Instance.IsTempFile)
                {
                    if (Directory.Exists(tempDecodeDirectoryName))
                    {
                        switch (Settings.Instance.TempMoveSelect)
                        {
                            case 1:
                                try
                                {
                                    FileSystem.DeleteDirectory(tempDecodeDirectoryName, UIOption.AllDialogs, RecycleOption.SendToRecycleBin);
                                    move_mess += "Temp>Trash ";
                                }
                                catch
                                {
                                }
                                break;
                            case 2:
                                try
                                {
                                    FileSystem.DeleteDirectory(tempDecodeDirectoryName, DeleteDirectoryOption.DeleteAllContents);
                                    move_mess += "Temp>Delete ";
                                }
                                catch
                                {
                                }
                                break;
                            case 0:
                            default:

                                string move_path = Settings.Instance.TempMovePath;
                                if (move_path != "")
                                {
                                    try
                                    {
                                        if (!Directory.Exists(move_path))
                                        {
                                            Directory.CreateDirectory(move_path);
                                            System.Threading.Tasks.Task.Delay(200);
                                        }

                                        move_path = move_path + "\\";
                                        if (Directory.Exists(move_path))
                                        {
                                            // The folder keeps its own name inside the target, so
                                            // <TempMovePath>\<folder name> is the destination, and
                                            // the move is skipped when the two paths are equal.
                                            string tempDirectory = Path.Combine(move_path, Path.GetFileName(tempDecodeDirectoryName));
                                            if (tempDecodeDirectoryName != tempDirectory)
                                            {
                                                FileSystem.MoveDirectory(tempDecodeDirectoryName, tempDirectory, UIOption.AllDialogs, UICancelOption.DoNothing);
                                                move_mess += "Temp>Folder ";
                                            }
                                        }
                                    }
                                    catch
                                    {

                                    }
                                }
                                break;
                        }
                    }
                }
            }
            return move_mess;
        }
        /// <summary>
        /// Recycle-bin counterpart of the work-folder move. The same three optional side files are
        /// sent to the Recycle Bin with shell dialogs, each failure is logged with the error sound,
        /// and the temp decode folder is then handled in the same way.
        /// </summary>
        private string TrimAvsMoveToTrashBox()
        {
            string moveText = "";
            if (Settings.Instance.IsTempLog)
            {
                try
                {
                    if (File.Exists(TextBoxLogName.Text))
                    {
                        FileSystem.DeleteFile(TextBoxLogName.Text, UIOption.AllDialogs, RecycleOption.SendToRecycleBin);
                        moveText += "Log>Trash ";
                        TextBoxLogName.Text = "";
                    }
                }
                catch
                {
                    WriteLog("エンコード用フォルダへの移動に失敗しました: " + TextBoxLogName.Text);
                    SoundPlayErrorAsync();
                }
            }
            if (Settings.Instance.IsTempBak)
            {
                string bakName = TextBoxAvsName.Text + ".bak";
                try
                {
                    if (File.Exists(bakName))
                    {
                        FileSystem.DeleteFile(bakName, UIOption.AllDialogs, RecycleOption.SendToRecycleBin);
                        moveText += "Bak>Trash ";
                    }
                }
                catch
                {
                    WriteLog("エンコード用フォルダへの移動に失敗しました: " + bakName);
                    SoundPlayErrorAsync();
                }
            }
            if (Settings.Instance.IsTempKeyframe)
            {
                //keyframeファイル
                string keyframeName = Path.GetFileNameWithoutExtension(TextBoxTsName.Text) + ".keyframe";
                try
                {
                    keyframeName = Path.Combine(Path.GetDirectoryName(TextBoxTsName.Text), keyframeName);
                    if (File.Exists(keyframeName))
                    {
                        FileSystem.DeleteFile(keyframeName, UIOption.AllDialogs, RecycleOption.SendToRecycleBin);
                        moveText += "Keyframe>Trash ";
                    }
                }
                catch
                {
                    WriteLog("エンコード用フォルダへの移動に失敗しました: " + keyframeName);
                    SoundPlayErrorAsync();
                }
            }
            moveText = TrimAvsMoveToAmatsukazeTemp(moveText);

            return moveText;
        }
        /// <summary>
        /// Post-save housekeeping. Side files go to the Recycle Bin when IsUseTrashBox is on, or
        /// else to the work folder when IsTempMove is on. With IsTsMove, the source video, the .bak
        /// and the .trim.avs, plus the .err and .program.txt files named after the video when
        /// IsMoveOther is on, are moved into TsMovePath. Moving the video or the avs clears the
        /// matching boxes so the window is ready for the next file.
        /// </summary>
        private void TrimAvsMoveTo()
        {
            //一時ファイルの移動
            string moveText = "";
            // The two side-file modes exclude each other; the Recycle Bin option wins when both
            // are on.
            if (Settings.Instance.IsUseTrashBox)
            {
                moveText = TrimAvsMoveToTrashBox();
            }
            else if (Settings.Instance.IsTempMove)
            {
                moveText = TrimAvsMoveToWorkDirectory();
            }

            // エンコード用フォルダへの移動 move
            string tsName = TextBoxTsName.Text;
            if (Settings.Instance.IsTsMove)
            {
                try
                {
                    string move_path = Settings.Instance.TsMovePath;
                    if (move_path != "")
                    {
                        if (!Directory.Exists(move_path))
                        {
                            Directory.CreateDirectory(move_path);
                            System.Threading.Tasks.Task.Delay(200);
                        }
                        move_path = move_path + "\\";
                        if (Directory.Exists(move_path))
                        {
                            //ts loadファイル移動
                            try
                            {
                                if (File.Exists(tsName))
                                {
                                    string tsPath = Path.Combine(move_path, Path.GetFileName(tsName));
                                    // The source is compared as a full path, so a relative name
                                    // that already points into the target folder is not moved onto
                                    // itself.
                                    string tsFullPath = Path.GetFullPath(tsName);
                                    if (tsFullPath != tsPath)
                                    {
                                        FileSystem.MoveFile(tsFullPath, tsPath, UIOption.AllDialogs, UICancelOption.DoNothing);
                                        moveText += "TS ";
                                    }
                                    // Clearing happens whenever the file existed, including when
                                    // it was already in the target folder and did not move.
                                    TextBoxTsName.Text = "";
                                    BtnOpenViewerWindow.IsEnabled = false;
                                    Thumb_clear(true);
                                }
                            }
                            catch
                            {
                            }
                            //trim.avs bakファイル移動
                            try
                            {
                                string bakName = TextBoxAvsName.Text + ".bak";
                                if (File.Exists(bakName))
                                {
                                    string bakPath = Path.Combine(move_path, Path.GetFileName(bakName));
                                    string bakFullPath = Path.GetFullPath(bakName);
                                    if (bakFullPath != bakPath)
                                    {
                                        FileSystem.MoveFile(bakFullPath, bakPath, true);
                                        moveText += "Bak ";
                                    }
                                }
                            }
                            catch
                            {

                            }
                            //trim.avs本ファイル移動
                            try
                            {
                                string avsName = TextBoxAvsName.Text;
                                if (File.Exists(avsName))
                                {
                                    string avsPath = Path.Combine(move_path, Path.GetFileName(avsName));
                                    string avsFullPath = Path.GetFullPath(avsName);
                                    if (avsFullPath != avsPath)
                                    {
                                        FileSystem.MoveFile(avsFullPath, avsPath, UIOption.AllDialogs, UICancelOption.DoNothing);
                                        moveText += "Avs ";
                                    }
                                    // After the avs file the text boxes and labels are reset,
                                    // leaving the window empty and ready for the next file.
                                    TextBoxAvsName.Text = "";
                                    TextBoxTrimAvs.Text = "";
                                    TextBoxTrimAvsOld.Text = "";
                                    TextBoxTrimInfo.Text = "";
                                    labelTsTest.Content = "";
                                    TS_Info.Text = "";
                                    TextBoxLog.Text = "";
                                    //ここまで次のファイルへの収束		読込先をリセットする
                                }
                            }
                            catch
                            {
                            }
                            if (Settings.Instance.IsMoveOther)
                            {
                                //確認エラーファイル errファイル /  エラー発生時の他処理につかう
                                try
                                {
                                    string errPath = tsName + ".err";
                                    if (File.Exists(errPath))
                                    {
                                        string errFilePath = Path.Combine(move_path, Path.GetFileName(errPath));
                                        string errFullPath = Path.GetFullPath(errPath);
                                        if (errFullPath != errFilePath)
                                        {
                                            FileSystem.MoveFile(errFullPath, errFilePath, UIOption.AllDialogs, UICancelOption.DoNothing);
                                            moveText += "Err ";
                                        }
                                    }

                                }
                                catch
                                {
                                }
                                //確認コメントファイル program.txt //再エンコード時に必要になる
                                try
                                {
                                    string programPath = tsName + ".program.txt";
                                    if (File.Exists(programPath))
                                    {
                                        string programFilePath = Path.Combine(move_path, Path.GetFileName(programPath));
                                        string programFullPath = Path.GetFullPath(programPath);
                                        if (programFullPath != programFilePath)
                                        {
                                            FileSystem.MoveFile(programFullPath, programFilePath, UIOption.AllDialogs, UICancelOption.DoNothing);
                                            moveText += "Program.txt ";
                                        }
                                    }

                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                catch
                {
                    WriteLog("エンコード用フォルダへの移動に失敗しました：移動先フォルダが見つかりません");
                    SoundPlayErrorAsync();
                }
            }
            // The status line appears only when something moved, for example 'AvsSave[Move]: Log
            // Bak TS Avs >> [a.ts]'.
            if (moveText != "")
            {
                moveText = "AvsSave[Move]: " + moveText + ">> [" + tsName + "]";
                WriteLog(moveText);
                Focus();
                Activate();
            }

        }

        #endregion
        #region TrimAvs 操作／保存
        /// <summary>
        /// Saves the Trim box to the .trim.avs file. It refuses while a thumbnail read is running
        /// or when no avs name is set. An existing file is renamed to .bak, replacing any older
        /// .bak, and then the text is written in Shift_JIS or UTF-8. Every range is then marked
        /// saved by copying Start and End into InitStart and InitEnd, and the backup is refreshed.
        /// TrimAvsMoveTo runs afterwards even when the folder is missing or writing failed.
        /// </summary>
        private void TrimAvsSave()
        {
            if (IsNowThumbAccess)
            {
                WriteLog("Wait Thumbnail Update.");
                SoundPlayAsteriskAsync();
                return;
            }

            string avsFileName = TextBoxAvsName.Text;
            // With no avs name (no file loaded, or a name cleared by an earlier move) nothing is
            // saved or moved.
            if (avsFileName.Length <= 0)
            {
                WriteLog("path not found");
                SoundPlayErrorAsync();
                return;
            }
            try
            {
                string bakFname = "";
                if (Directory.Exists(Path.GetDirectoryName(avsFileName)) == false)
                {
                    WriteLog("directory not found");
                    SoundPlayErrorAsync();
                }
                else
                {
                    SoundPlayAsteriskAsync();
                    // The old file is renamed rather than copied, so if the write below fails the
                    // .bak holds the only copy of the previous trim.
                    if (File.Exists(avsFileName))
                    {
                        bakFname = TextBoxAvsName.Text + ".bak";
                        if (File.Exists(bakFname))
                        {
                            File.Delete(bakFname);
                        }
                        File.Move(avsFileName, bakFname);
                    }
                    string codeAvsStr = "Shift_JIS";
                    if (Settings.Instance.UseUTF8_Avs != 0)
                    {
                        codeAvsStr = "utf-8";
                    }
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    using (StreamWriter sw = new StreamWriter(avsFileName, false, Encoding.GetEncoding(codeAvsStr)))
                    {
                        sw.Write(TextBoxTrimAvs.Text);
                        sw.Close();
                    }
                    if (bakFname != "")
                    {
                        WriteLog("save: " + avsFileName + "/旧ファイルは.bakに");
                    }
                    else
                    {
                        WriteLog("save: " + avsFileName);
                    }
                    IsChangeTrim = false;
                    foreach (var t in trimList)
                    {
                        t.IsChange = false;
                        t.InitStart = t.Start;
                        t.InitEnd = t.End;
                    }
                    TrimListBackup();
                    // The blue pair marks the text as saved; UpdateTrimString uses the same pair
                    // for the saved state.
                    TextBoxTrimAvs.Background = System.Windows.Media.Brushes.AliceBlue;
                    TextBoxTrimAvs.Foreground = System.Windows.Media.Brushes.RoyalBlue;
                    IsChangeTrim = false;
                }
                SoundPlayAsteriskAsync();
            }
            catch
            {
                WriteLog("save error: " + avsFileName);
                SoundPlayErrorAsync();
            }
            TrimAvsMoveTo();
        }
        #endregion
        #region ボタン

        private void BtnAvs_Click(object sender, RoutedEventArgs e)
        {
            TrimAvsSave();
        }
        #endregion

        #region 数値のみのTextBox


        /// <summary>
        /// Drops any input whose text contains no digit from 0 to 9 by marking it handled.
        /// </summary>
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // 0-9以外はハンドル済み（＝入力不可）にする
            e.Handled = !(new Regex(@"[0-9]")).IsMatch(e.Text);
        }
        #endregion

        #region Get Integer value from string
        /// <summary>
        /// 文字列先頭の数字部分を取り出す
        /// </summary>
        /// <param name="ts">入力情報</param>
        /// <returns>数字文字列</returns>
        private string GetStringToNum(string ts)
        {
            // Collects the leading run of ASCII digits after optional leading spaces, stopping at
            // the first other character or at a space after digits. '  123,456)' gives '123';
            // 'abc', '-5' or an empty input gives an empty string, which callers treat as a parse
            // failure.
            string tempi = "";
            for (int i = 0; i < ts.Length; i++)
            {
                char c = ts[i];
                //Stringが空でかつ最初のスペースは処理を続ける
                if (c == ' ')
                {
                    if (tempi != "")
                    {
                        break;
                    }
                    continue;
                }
                //数字以外が見えてきたら抜ける
                if (0 > c.CompareTo('0') || c.CompareTo('9') > 0)
                {
                    break;
                }
                tempi += c.ToString();
            }
            return tempi;
        }
        #endregion

        #region 最終フレームの取得
        /// <summary>
        /// Button path for the end-frame scan. It checks the file, clears the status label and
        /// scans from the margin-adjusted end; startFrame 0 means no explicit start. On success
        /// that frame is shown as the thumbnail. The result is only displayed, and trimList is not
        /// changed.
        /// </summary>
        private async void CallGetLastFrameAsync(string filename)
        {
            if (TextBoxTsName.Text == null)
            {
                WriteLog("TSファイルが選択されていません");
                SoundPlayErrorAsync();
                return;
            }
            try
            {
                if (File.Exists(filename) == false)
                {
                    WriteLog("TSファイルがありません");
                    SoundPlayErrorAsync();
                    return;
                }
            }
            catch
            {
                WriteLog("TSファイルへのアクセスに失敗しました");
                SoundPlayErrorAsync();
                return;
            }
            labelTsTest.Content = "";
            int lastFrame = await CheckLastFrameAsync(filename, 0,true);
            if ( lastFrame >= 0)
            {
                UpdateThumbFrameNo(lastFrame);
                WriteLog("CheckTotalFrame: " + lastFrame.ToString());
                SoundPlayAsteriskAsync();
            }
        }
        /// <summary>
        /// Finds the last frame that can actually be decoded. Two warm-up reads at frames 150 and
        /// 300 must succeed within 2 s and 4 s in total, or the result is -1. Then up to 120 frames
        /// are tried stepping backwards from the start point, and the first non-empty one is the
        /// result; empty or null reads keep stepping until 8 s have passed. Opening the viewer
        /// returns -2, and an exception or timeout returns -1. With isDisp, the progress and the
        /// result are written to labelTsTest.
        /// </summary>
        private async Task<int> CheckLastFrameAsync(string thumb_filename, int startFrame,bool isDisp)
        {
            if (isDisp)
            {
                labelTsTest.Content = labelTsTest.Content + "【終端FrameSeek:Max120f/8sec】";
            }
            // old holds the label text, so each progress update replaces the previous progress
            // line instead of piling up.
            string old = (string)labelTsTest.Content;
            int lastframe = -1;
            System.Diagnostics.Stopwatch msw = new System.Diagnostics.Stopwatch();
            msw.Start();
            try
                {
                    using (OpenCvSharp.VideoCapture vCapture = new OpenCvSharp.VideoCapture(thumb_filename, OpenCvSharp.VideoCaptureAPIs.ANY))
                    {
                        // A capture that does not open skips the scan; the result stays -1 and is
                        // reported as a timeout when isDisp is set.
                        if (vCapture.IsOpened())
                        {
                            // 100では足りないのが居た半減位で死ぬのが結構居る　150は見るならは大丈夫っぽい
                            //>１回目
                            if (IsViewerWindowOpened)
                            {
                                WriteLog("終端フレームスキャンを中断: ViewerWindowが開かれました");
                                labelTsTest.Content = labelTsTest.Content + "\r\nキャンセル: Viewer起動";
                                return -2;
                            }
                        // The warm-up reads at fixed early frames check that seeking works at all
                        // before the backward scan; each failure or slow read aborts with -1.
                        OpenCvSharp.Mat temp1m = await GetTestLastFrameAsync(vCapture, 150);
                            if (temp1m == null || temp1m.Empty())
                            {
                            WriteLog("フレームの事前取得中にエラーが発生しました");
                                msw.Stop();
                            return -1;
                        }
                            //時間がかかりすぎる場合はここでキャンセル(中止)する
                            if (msw.ElapsedMilliseconds > 2000)
                            {
                            WriteLog("事前取得に時間がかかるためキャンセル: 1回目で2秒以上");
                            msw.Stop();
                            return -1;
                        }
                            temp1m.Dispose();  //適時破棄して不要なメモリを保持しない
                                               //>２回目
                        temp1m = await GetTestLastFrameAsync(vCapture, 300);
                        if (temp1m == null || temp1m.Empty())
                            {
                            WriteLog("フレームの事前取得中にエラーが発生しました");
                            msw.Stop();
                            return -1;
                            }
                            //時間がかかりすぎる場合はここでキャンセル(中止)する
                            if (msw.ElapsedMilliseconds > 4000)
                            {
                            WriteLog("事前取得に時間がかかるためキャンセル: 2回目で合計4秒以上");
                            msw.Stop();
                            temp1m.Dispose();
                            return -1;
                        }
                        temp1m.Dispose();

                        // The scan starts at FrameCount - 1 - EndSafeMargin, or at startFrame when
                        // that lies inside the file. For example, 54000 frames with a margin of 10
                        // starts at 53989, and the 120-step loop tries frames down to 53870.
                        int totalframe = vCapture.FrameCount - 1 - Settings.Instance.EndSafeMargin;
                        if (startFrame > 0 && startFrame < totalframe)
                        {
                            totalframe = startFrame;
                        }
                        for (int i = 0; i < 120; i++)
                        {
                                if (IsViewerWindowOpened)
                                {
                                    WriteLog("終端フレームスキャンを中断: ViewerWindowが開かれました");
                                    labelTsTest.Content = labelTsTest.Content + "\r\nキャンセル: Viewer起動";
                                    return -2;
                                }
                                if (isDisp)
                                {
                                    labelTsTest.Content = old + "\r\nframe: " + totalframe.ToString() + " -> " + (totalframe - i).ToString() +
                                    "\r\nmsec: " + msw.ElapsedMilliseconds.ToString();
                                }

                                OpenCvSharp.Mat tempm = await GetTestLastFrameAsync(vCapture, totalframe - i);
                            // The check i < totalframe stops the scan from probing frame 0 or
                            // below in a very short file.
                            if (tempm == null)
                            {
                                if (msw.ElapsedMilliseconds > 8000)
                                {
                                    break;
                                }
                                else if (i < totalframe)
                                {
                                    continue;
                                }
                                break;
                            }
                            else if (tempm.Empty())
                            {
                                if (msw.ElapsedMilliseconds <= 8000 && (i < totalframe))
                                {
                                    tempm.Dispose();
                                    continue;
                                }
                                else
                                {
                                    tempm.Dispose();
                                }
                                break;
                            }
                            else
                            {
                                    tempm.Dispose();  //適時破棄して不要なメモリを保持しない
                                    // The first decodable frame found while stepping back is taken
                                    // as the end frame.
                                    lastframe = totalframe - i;
                                    break;
                            }
                        }


                    }
                }
                }
                catch
                {
                WriteLog("フレームの取得中にエラーが発生しました。");
            }

            msw.Stop();
            if (isDisp)
            {
                string mess = "\r\n終端Check: タイムアウト ";
                if (lastframe >= 0)
                {
                    //終端フレームの通知
                    mess = "\r\n終端フレーム: " + lastframe.ToString();
                }
                labelTsTest.Content = labelTsTest.Content + mess;
            }

            return lastframe;
        }
        #endregion
        #region　接続処理
        //終端位置情報の算出
        private async void BtnTotalFrameCheck_Click(object sender, RoutedEventArgs e)
        {
            // The viewer button is disabled for a fixed four seconds while the scan runs
            // fire-and-forget; it is re-enabled by that timer, not when the scan ends.
            BtnOpenViewerWindow.IsEnabled = false;
            CallGetLastFrameAsync(TextBoxTsName.Text);
            await Task.Delay(4000);
            BtnOpenViewerWindow.IsEnabled = true;
        }
        #endregion
        #region Trim関連の処理

        /// <summary>
        /// Parses the text that follows one 'Trim(': the leading number becomes Start, the
        /// non-digits after it are skipped, and the next number becomes End. The initial values
        /// start equal to these and IsChange is false. For '120, 3000) ++ Trim(...' it gives
        /// 120..3000. It returns null, after a status message, when either number is missing.
        /// </summary>
        private TrimRange MakeTrimRangeFromString(int trimnum, string ts)
        {
            //Textを受けてTrim(##,##)の範囲を返す
            TrimRange data = new TrimRange();
            data.No = trimnum;

            //###を取得して入れる
            string numText = GetStringToNum(ts);
            int tempi;
            if (!int.TryParse(numText.Trim(), out tempi))
            {
                WriteLog("Trim開始情報が正常に読み込めませんでした: " + numText);
                return null;
            }
            // Start and InitStart begin equal, so the range counts as unchanged until it is
            // edited.
            data.Start = data.InitStart = tempi;
            int startPos = numText.Length;

            //( , を消す)
            string pushData = ts.Substring(startPos, ts.Length - startPos);
            int ssPos = 0;
            for (; ssPos < pushData.Length; ssPos++)
            {
                char c = pushData[ssPos];
                if (0 <= c.CompareTo('0') && c.CompareTo('9') <= 0)
                {
                    break;
                }
            }
            pushData = pushData.Substring(ssPos, pushData.Length - ssPos);
            //$$$を取得して入れる
            numText = GetStringToNum(pushData);
            if (!int.TryParse(numText.Trim(), out tempi))
            {
                WriteLog("Trim終了情報が正常に読み込めませんでした: " + numText);
                return null;
            }
            data.End = data.InitEnd = tempi;

            data.IsChange = false;

            return data;
        }
        /// <summary>
        /// Returns the leading number of a CM detail line, or -1 with a status message when the
        /// line does not start with digits; AnalyzeLogFile uses -1 to end the detail section.
        /// </summary>
        private int GetCmInfoStringToNum(string cs)
        {
                //###を取得して入れて表示用Listに入れる
            string numText = GetStringToNum(cs);
            int tempi;
            if (!int.TryParse(numText.Trim(), out tempi))
            {
                WriteLog("[CM解析結果 - 詳細]情報が正常に読み込めませんでした: " + numText);
                return -1;
            }

            return tempi;
        }

        #region TrimAvsをトレースしてカット情報を生成
        /// <summary>
        /// Rebuilds trimList from the Trim box by repeatedly finding 'Trim(' and parsing what
        /// follows, numbering the ranges from 1; text between the calls is ignored. Parsing stops
        /// at the first range it cannot read and keeps the ranges before it. 'Trim(0,99) ++
        /// Trim(100,249)' yields 1: 0..99 and 2: 100..249. Empty text returns false before trimList
        /// is touched; otherwise the backup and the count are refreshed, and the result tells
        /// whether at least one range was found.
        /// </summary>
        private bool MakeTrimRangeFromText()
        {
            if (TextBoxTrimAvs.Text.Length <= 0)
            {
                WriteLog("解析するTrim情報が読込/設定されていません");
                return false;
            }
            string tempWork = TextBoxTrimAvs.Text;
            int maxbuff = tempWork.Length;

            int trimNum = 1;
            trimList.Clear();

            // The loop bound is only a limit; each pass consumes text up to and including one
            // 'Trim(', and the loop ends when no keyword is left.
            for (int i = 0; i < maxbuff; i++)
            {
                string trimTxt = "Trim(";
                int keyWord = tempWork.IndexOf(trimTxt);
                //--------------------
                //見つからなかったら終了
                if (keyWord < 0)
                {
                    break;
                }
                //--------------------
                //見つかったら抜き出し開始
                tempWork = tempWork.Substring(keyWord + trimTxt.Length, tempWork.Length - (keyWord + trimTxt.Length));

                TrimRange data = MakeTrimRangeFromString(trimNum++, tempWork);
                if (data == null)
                {
                    break;
                }
                trimList.Add(data);
            }
            TrimListBackup();
            TrimInfoUpdate();
            return trimList.Count > 0;
        }
        #endregion
        #region サムネイル用最初のフレーム取得
        /// <summary>
        /// Returns the Start of the first trim range, which is the frame the thumbnail shows, or -1
        /// with a status message when the list is empty or that start is negative.
        /// </summary>
        private int GetTrimTopNum()
        {
            int TrimTopNum = -1;
            if (trimList != null)
            {
                foreach (TrimRange data in trimList)
                {
                    TrimTopNum = data.Start;
                    break;
                }
            }
            if (TrimTopNum < 0)
            {
                WriteLog("frame error: Trim情報が見つからないか、基準フレームがマイナスです");
            }
            return TrimTopNum;
        }
        #endregion
        #region プレビューウィンドウの起動
        /// <summary>
        /// Set at the start of OpenViewerWindow, before the file check, and cleared at its end,
        /// even when the file is missing and no viewer opens.
        /// </summary>
        bool IsViewerWindowOpened = false;
        /// <summary>
        /// IsViewerWindowOpened stays true for the whole modal viewer session. That mutes sounds and
        /// makes a running end-frame scan stop with -2.
        /// </summary>
        private void OpenViewerWindow()
        {
            // Setting the flag first makes a running end-frame scan stop at its next check, even
            // if the file check below then fails.
            IsViewerWindowOpened = true;
            bool isError = false;
            try
            {
                if (TextBoxTsName.Text != "")
                {
                if (File.Exists(TextBoxTsName.Text) == false)
                {
                    isError = true;
                }
                }
                else
                {
                    isError = true;
                }
            }
            catch
            {
                isError = true;
            }
            if (isError)
            {
                Thumb_clear(false);
                BtnOpenViewerWindow.IsEnabled = false;
                TS_Info.Text = "TS file not found.";
            }
            else
            {
                System.GC.Collect();
                CallViewerWindow();
                System.GC.Collect();
            }
            IsViewerWindowOpened = false;
        }

        /// <summary>
        /// The Ctrl+W shortcut calls OpenViewerWindow directly, without this enabled check.
        /// </summary>
        private void BtnOpenViewerWindow_Click(object sender, RoutedEventArgs e)
        {
            if (BtnOpenViewerWindow.IsEnabled)
            {
                OpenViewerWindow();
            }
        }

        /// <summary>
        /// The access-test checkbox only changes the in-memory setting; SetTsFileInfo and SetTSInfo
        /// read it the next time a file is loaded.
        /// </summary>
        private void CheckBoxTsTest_Checked(object sender, RoutedEventArgs e)
        {
            Settings.Instance.IsTSAccessTest = true;
        }

        private void CheckBoxTsTest_Unchecked(object sender, RoutedEventArgs e)
        {
            Settings.Instance.IsTSAccessTest = false;

        }
        /// <summary>
        /// Prepares and runs the modal viewer, then takes back its results. It validates the
        /// colours, reparses the Trim box, reads the edit limit FrameCount-1-EndSafeMargin,
        /// optionally shifts every range by the bias, and copies the trims, the backup, the CM info
        /// and the settings into the viewer before showing it. Afterwards it stores geometry,
        /// unlocked bookmark frames and display choices. It then either restores the saved text (a
        /// cancel after a save) or takes the viewer's new trim list and redraws the text and
        /// thumbnail.
        /// </summary>
        private void CallViewerWindow()
        {
            if (trimList.Count <= 0)
            {
                WriteLog("TrimDataがありません");
                return;
            }
            try
            {
                // カラー設定の変換チェック
                var bc = new BrushConverter();
                // The converted brushes are discarded; this block only makes a bad colour string
                // fail here with a message before the viewer is built.
                Brush foreF = (Brush)bc.ConvertFromString(Settings.Instance.FontColorEndTrimF);
                Brush foreS = (Brush)bc.ConvertFromString(Settings.Instance.FontColorEndTrimS);
                Brush foreE = (Brush)bc.ConvertFromString(Settings.Instance.FontColorEndTrimE);
                Brush foreFS = (Brush)bc.ConvertFromString(Settings.Instance.FontColorSelectTrimF);
                Brush foreSS = (Brush)bc.ConvertFromString(Settings.Instance.FontColorSelectTrimS);
                Brush foreES = (Brush)bc.ConvertFromString(Settings.Instance.FontColorSelectTrimE);
                Brush foreOT = (Brush)bc.ConvertFromString(Settings.Instance.FontColorOtherTrimF);
                Brush bgF = (Brush)bc.ConvertFromString(Settings.Instance.BgColorEndTrimF);
                Brush bgS = (Brush)bc.ConvertFromString(Settings.Instance.BgColorEndTrimS);
                Brush bgE = (Brush)bc.ConvertFromString(Settings.Instance.BgColorEndTrimE);
                Brush bgFS = (Brush)bc.ConvertFromString(Settings.Instance.BgColorSelectTrimF);
                Brush bgSS = (Brush)bc.ConvertFromString(Settings.Instance.BgColorSelectTrimS);
                Brush bgES = (Brush)bc.ConvertFromString(Settings.Instance.BgColorSelectTrimE);
                Brush bgOT = (Brush)bc.ConvertFromString(Settings.Instance.BgColorOtherTrimF);
            }
            catch
            {
                WriteLog("カラー設定変換エラー。設定を戻すか設定ファイルを削除して再起動してください。");
                return;
            }
            // Reparsing here means that manual edits in the Trim box are what the viewer receives.
            if (!MakeTrimRangeFromText())
            {
                if (Settings.Instance.IsBeep)
                {
                    MessageBox.Show("Trimの範囲または指定方法が間違っています\r\n", "Trimの範囲を解析できません", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                else
                {
                    MessageBox.Show("Trimの範囲または指定方法が間違っています\r\n", "Trimの範囲を解析できません", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                return;
            }

            int totalFrameCount = 0;
                try
                {
                    // The limit is read from the source file, even when the viewer will show the
                    // temp decode file.
                    using (OpenCvSharp.VideoCapture vCap = new OpenCvSharp.VideoCapture(TextBoxTsName.Text, OpenCvSharp.VideoCaptureAPIs.ANY))
                    {
                        totalFrameCount = vCap.FrameCount - 1 - Settings.Instance.EndSafeMargin;
                    }
                }
                catch
                {
                WriteLog("動画ファイルが開けません。");
                SoundPlayAsteriskAsync();
                return;
            }
            // A negative limit, for example a count of 0 giving -1-EndSafeMargin, stops with a
            // message before the viewer opens.
            if (totalFrameCount < 0)
                {
                WriteLog("動画ファイルのフレーム数が異常です：" + totalFrameCount.ToString());
                totalFrameCount = 0;
                SoundPlayAsteriskAsync();
                return;
            }

            int Bias = 0;
            // The bias check here only warns; ranges past the limit are clipped or dropped when
            // they are handed to the viewer below.
            if (CheckBoxUseBias.IsChecked == true)
            {
                Bias = int.TryParse(TextBoxBiasNum.Text, out Bias) ? Bias : 0;
                //最大位置チェック
                bool chkOver = false;
                foreach (TrimRange data in trimList)
                {
                    if (data.End + Bias > totalFrameCount)
                    {
                        chkOver = true;
                        break;
                    }
                }
                if (chkOver)
                {
                    string mess = "Trimの範囲が編集可能範囲を超えています。\r\n※[終端フレーム";
                    if (Settings.Instance.EndSafeMargin > 0)
                    {
                        mess = mess + "-" + Settings.Instance.EndSafeMargin;
                    }
                    if (Settings.Instance.IsBeep)
                    {
                        MessageBox.Show(mess + "] 以降の範囲は切り捨てられます。", "Notice [Use Bias]", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    }
                    else
                    {
                        MessageBox.Show(mess + "] 以降の範囲は切り捨てられます。", "Notice [Use Bias]", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    }
                }
            }


            ViewerWindow viw = new ViewerWindow();
                viw.Owner = Window.GetWindow(this);
                viw.Left = viw.OldPosX = Settings.Instance.TcPosX;
                viw.Top = viw.OldPosY = Settings.Instance.TcPosY;
                // The Old* values receive the stored geometry before the 1024x640 minimum size is
                // applied to the window.
                viw.OldWidth = viw.Width = Settings.Instance.TcWidth;
                if (viw.Width < 1024)
                {
                    viw.Width = 1024;
                }
                viw.OldHeight = viw.Height = Settings.Instance.TcHeight;
                if (viw.Height < 640)
                {
                    viw.Height = 640;
                }
                if (Settings.Instance.TcWindowMaximized)
                {
                    viw.WindowState = WindowState.Maximized;
                }
                viw.CmInfoListBox.Visibility = (Settings.Instance.CheckInfoDisp) ? Visibility.Visible : Visibility.Hidden;
                viw.IsScrollDisp = Settings.Instance.CheckScrollDisp;
                viw.UseAvsUTF8 = Settings.Instance.UseUTF8_Avs != 0;
                viw.AvsFileName = TextBoxAvsName.Text;
                viw.Title = viw.TSFileName = TextBoxTsName.Text;
            // When a temp decode file exists, the viewer reads frames from it while its title
            // still names the source in brackets.
            if (tempDecodeFileName != "")
            {
                try
                {
                    if (File.Exists(tempDecodeFileName))
                    {
                        viw.Title = tempDecodeFileName + " << [" + viw.TSFileName + "]";
                        viw.TSFileName = tempDecodeFileName;
                    }
                }
                catch
                {

                }
            }
            viw.PreviewSizeMode = Settings.Instance.PreviewSizeMode;
            int cnt = 1;
            foreach (TrimRange data in trimList)
            {
                // With a bias, each range is shifted by Bias and its end is clipped to the limit.
                // The first range that starts past the limit, or whose end reaches it, ends the
                // list. For a limit of 53989 and a bias of 30, 53900..53980 becomes 53930..53989
                // and all later ranges are dropped. Shifted ranges are marked changed and have no
                // initial bounds (-1).
                if (CheckBoxUseBias.IsChecked == true)
                {
                    if ((data.Start + Bias) > totalFrameCount)
                    {
                        break;
                    }
                    int endtemp = data.End + Bias;
                    //最大位置チェック
                    if (endtemp > totalFrameCount) endtemp = totalFrameCount;

                    viw.TrimAdd(cnt++, data.Start + Bias, endtemp, true, -1, -1);
                    if (endtemp < totalFrameCount)
                    {
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                // Without a bias, ranges are passed unchanged, keeping their change flag and
                // initial bounds.
                viw.TrimAdd(cnt++, data.Start, data.End, data.IsChange, data.InitStart, data.InitEnd);
            }
            cnt = 1;
            // The backup list is passed unshifted, even when a bias was applied above.
            foreach (TrimRange data in trimListBackup)
            {
                viw.TrimBackupAdd(cnt++, data.Start , data.End, data.IsChange  , data.InitStart, data.InitEnd);
            }
            viw.TrimBeginOverWriteFromNewTrim();
            viw.TrimInitRenumber();

            // The info panel is enabled only when detail lines were found; otherwise it is off for
            // this session and the stored preference is not overwritten afterwards.
            if (cmInfoList.Count > 0) {
                foreach (CmInfo cmInfo in cmInfoList)
                {
                    viw.CmInfoAdd(cmInfo.No, cmInfo.InfoString);
                }
                viw.CmInfoSet(Settings.Instance.CheckInfoDisp);
            }
            else
            {
                viw.CmInfoSet(false);
            }
            try
            {
                var bc2 = new BrushConverter();
                viw.FontColorEndTrimF = (Brush)bc2.ConvertFromString(Settings.Instance.FontColorEndTrimF);
                viw.FontColorEndTrimS = (Brush)bc2.ConvertFromString(Settings.Instance.FontColorEndTrimS);
                viw.FontColorEndTrimE = (Brush)bc2.ConvertFromString(Settings.Instance.FontColorEndTrimE);
                viw.FontColorSelectTrimF = (Brush)bc2.ConvertFromString(Settings.Instance.FontColorSelectTrimF);
                viw.FontColorSelectTrimS = (Brush)bc2.ConvertFromString(Settings.Instance.FontColorSelectTrimS);
                viw.FontColorSelectTrimE = (Brush)bc2.ConvertFromString(Settings.Instance.FontColorSelectTrimE);
                viw.FontColorOtherTrimF = (Brush)bc2.ConvertFromString(Settings.Instance.FontColorOtherTrimF);

                viw.BgColorEndTrimF = (Brush)bc2.ConvertFromString(Settings.Instance.BgColorEndTrimF);
                viw.BgColorEndTrimS = (Brush)bc2.ConvertFromString(Settings.Instance.BgColorEndTrimS);
                viw.BgColorEndTrimE = (Brush)bc2.ConvertFromString(Settings.Instance.BgColorEndTrimE);
                viw.BgColorSelectTrimF = (Brush)bc2.ConvertFromString(Settings.Instance.BgColorSelectTrimF);
                viw.BgColorSelectTrimS = (Brush)bc2.ConvertFromString(Settings.Instance.BgColorSelectTrimS);
                viw.BgColorSelectTrimE = (Brush)bc2.ConvertFromString(Settings.Instance.BgColorSelectTrimE);
                viw.BgColorOtherTrimF = (Brush)bc2.ConvertFromString(Settings.Instance.BgColorOtherTrimF);
            }
            catch
            {
                WriteLog("設定ファイルのカラー設定が間違っています");
            }
                // Viewer options are clamped: the thumbnail buffer to at most 512, and the
                // right-button magnification to 1..99.
                viw.ThumbBufferMax = Settings.Instance.ThumbBufferNum;
                if (viw.ThumbBufferMax > 512)
                {
                    viw.ThumbBufferMax = 512;
                }
                viw.ImgSavePath = Settings.Instance.ImagePath;
                viw.MouseRightButtonMagnification = Settings.Instance.MouseRightButtonMagnification;
                if (viw.MouseRightButtonMagnification < 1)
                {
                    viw.MouseRightButtonMagnification = 1;
                }
                else if (viw.MouseRightButtonMagnification > 99)
                {
                    viw.MouseRightButtonMagnification = 99;
                }
                viw.IsRightButtonInc = Settings.Instance.IsRightButtonInc;
                viw.SetMouseRightInit();
                viw.SetMiniFrameDisp(Settings.Instance.NearPanelMode);
                viw.ThumbTimeMode = Settings.Instance.ThumbTimeMode;
                viw.IsNearPanelMin = Settings.Instance.IsNearPanelMin;

                //キー情報
                viw.Num0_lock = Settings.Instance.Num0_lock;
                viw.Num1_lock = Settings.Instance.Num1_lock;
                viw.Num2_lock = Settings.Instance.Num2_lock;
                viw.Num3_lock = Settings.Instance.Num3_lock;
                viw.Num4_lock = Settings.Instance.Num4_lock;
                viw.Num5_lock = Settings.Instance.Num5_lock;
                viw.Num6_lock = Settings.Instance.Num6_lock;
                viw.Num7_lock = Settings.Instance.Num7_lock;
                viw.Num8_lock = Settings.Instance.Num8_lock;
                viw.Num9_lock = Settings.Instance.Num9_lock;

                viw.Num0_frame = Settings.Instance.Num0_frame;
                viw.Num1_frame = Settings.Instance.Num1_frame;
                viw.Num2_frame = Settings.Instance.Num2_frame;
                viw.Num3_frame = Settings.Instance.Num3_frame;
                viw.Num4_frame = Settings.Instance.Num4_frame;
                viw.Num5_frame = Settings.Instance.Num5_frame;
                viw.Num6_frame = Settings.Instance.Num6_frame;
                viw.Num7_frame = Settings.Instance.Num7_frame;
                viw.Num8_frame = Settings.Instance.Num8_frame;
                viw.Num9_frame = Settings.Instance.Num9_frame;

                viw.Num0_Comment = Settings.Instance.Num0_Comment;
                viw.Num1_Comment = Settings.Instance.Num1_Comment;
                viw.Num2_Comment = Settings.Instance.Num2_Comment;
                viw.Num3_Comment = Settings.Instance.Num3_Comment;
                viw.Num4_Comment = Settings.Instance.Num4_Comment;
                viw.Num5_Comment = Settings.Instance.Num5_Comment;
                viw.Num6_Comment = Settings.Instance.Num6_Comment;
                viw.Num7_Comment = Settings.Instance.Num7_Comment;
                viw.Num8_Comment = Settings.Instance.Num8_Comment;
                viw.Num9_Comment = Settings.Instance.Num9_Comment;

                viw.CtrlRKeyMagnification = Settings.Instance.CtrlRKeyMagnification;
                viw.CtrlLKeyMagnification = Settings.Instance.CtrlLKeyMagnification;
                // The viewer gets the same end margin that set the limit above.
                viw.MovieEnd_SafeMargin = Settings.Instance.EndSafeMargin;
                viw.IsCtrlReverse = Settings.Instance.IsCtrlReverse;
                viw.IsCloseMessageBoxSkip = Settings.Instance.IsCloseMessageBoxSkip;

                viw.IsAvsSaveFlag = IsAvsSaveFlag;
                viw.IsTrimChangeFromLastSave = IsChangeTrim;
            viw.IsBeep = Settings.Instance.IsBeep;
                viw.PageUpNum = Settings.Instance.PageUpNum;
                viw.PageDownNum = Settings.Instance.PageDownNum;
                viw.ArrowKeyUNum = Settings.Instance.ArrowKeyU;
                viw.ArrowKeyDNum = Settings.Instance.ArrowKeyD;
                viw.ArrowKeyLNum = Settings.Instance.ArrowKeyL;
                viw.ArrowKeyRNum = Settings.Instance.ArrowKeyR;

                viw.SetDebugInfoChange(Settings.Instance.IsViewerDebugMode);
            viw.ThumbWidth = Settings.Instance.ThumbWidth;
            viw.ThumbHeight = Settings.Instance.ThumbHeight;
            viw.IsLeftKeyUpReDraw = Settings.Instance.IsLeftKeyUpReDraw;
                // ShowDialog blocks until the viewer closes; everything below reads the viewer's
                // final state.
                viw.ShowDialog();
                Settings.Instance.TcPosX = viw.OldPosX;
                Settings.Instance.TcPosY = viw.OldPosY;
                Settings.Instance.TcWidth = viw.OldWidth;
                Settings.Instance.TcHeight = viw.OldHeight;
                                                        //フレーム位置情報の保存
            if (!Settings.Instance.Num0_lock)
            {
                Settings.Instance.Num0_frame = viw.Num0_frame;
            }
            if (!Settings.Instance.Num1_lock)
            {
                Settings.Instance.Num1_frame = viw.Num1_frame;
            }
            if (!Settings.Instance.Num2_lock)
            {
                Settings.Instance.Num2_frame = viw.Num2_frame;
            }
            if (!Settings.Instance.Num3_lock)
            {
                Settings.Instance.Num3_frame = viw.Num3_frame;
            }
            if (!Settings.Instance.Num4_lock)
            {
                Settings.Instance.Num4_frame = viw.Num4_frame;
            }
            if (!Settings.Instance.Num5_lock)
            {
                Settings.Instance.Num5_frame = viw.Num5_frame;
            }
            if (!Settings.Instance.Num6_lock)
            {
                Settings.Instance.Num6_frame = viw.Num6_frame;
            }
            if (!Settings.Instance.Num7_lock)
            {
                Settings.Instance.Num7_frame = viw.Num7_frame;
            }
            if (!Settings.Instance.Num8_lock)
            {
                Settings.Instance.Num8_frame = viw.Num8_frame;
            }
            if (!Settings.Instance.Num9_lock)
            {
                Settings.Instance.Num9_frame = viw.Num9_frame;
            }
            // The viewer's display choices are copied into the settings and reach disk with the
            // next config write.
            Settings.Instance.PreviewSizeMode = viw.PreviewSizeMode;
            Settings.Instance.CheckScrollDisp = viw.IsScrollDisp;
            Settings.Instance.NearPanelMode = viw.NearPanelMode;
            Settings.Instance.ThumbTimeMode = viw.ThumbTimeMode;
            Settings.Instance.IsViewerDebugMode = viw.IsDebug;
            Settings.Instance.IsNearPanelMin = viw.IsNearPanelMin;

            //コメント情報
            if (cmInfoList.Count > 0)
            {
                Settings.Instance.CheckInfoDisp = viw.IsInfoDisp;
            }
            Settings.Instance.TcWindowMaximized = (viw.WindowState == WindowState.Maximized);
            // The change and save flags come back from the viewer and drive the close prompt and
            // the colouring of the Trim box.
            IsChangeTrim = viw.IsTrimChangeFromLastSave;
            IsAvsSaveFlag = viw.IsAvsSaveFlag;
            if (viw.IsAvsSaveFromBeginFlag)
            {
                viw.TrimPopSaveData(trimListBackup, false);
            }
            // A cancelled viewer changes the trim text only when it had saved; in that case the
            // bias is switched off and the text is rebuilt from trimListBackup.
            if (viw.IsViewerNewDataUpdateCancel)
            {
                //ロード時にバイアスが有効になっていた場合の処理
                if (viw.IsAvsSaveFromBeginFlag)
                {
                    CheckBoxUseBias.IsChecked = false;
                    TextBoxBiasNum.Text = "";
                    UpdateTrimStringFromSaveTrim(trimListBackup);
                    viw.TrimPopSaveData(trimList, false);
                    WriteLog("ViewerWindow Cancel(Save Data Update)");
                }
                else
                {
                    WriteLog("ViewerWindow Cancel");
                }
            }
            else
            {
                // A normal close clears the bias and takes the viewer's ranges into trimList. The
                // text, thumbnail and count are redrawn only when something changed, was saved, or
                // differs from the start.
                CheckBoxUseBias.IsChecked = false;
                TextBoxBiasNum.Text = "";
                viw.TrimListPopNewTrimData(trimList, false);
                if (IsChangeTrim || IsAvsSaveFlag|| viw.IsTrimChangeFromBegin)
                {
                    UpdateTrimString(IsChangeTrim, IsAvsSaveFlag);
                    UpdateThumbWithAccessTestAndNewTrimCheck(false, false);
                    TrimInfoUpdate();
                }
                WriteLog("ViewerWindow Closed: Trim Data update");
            }
    }
        /// <summary>
        /// Joins the ranges as 'Trim(s,e) ++ Trim(s,e)' followed by CRLF. The ranges 0..99 and
        /// 100..249 give 'Trim(0,99) ++ Trim(100,249)' plus CRLF, and an empty list gives only the
        /// CRLF.
        /// </summary>
        private string MakeTrimTextFromTrimList(List<TrimRange> tl)
        {
            string text = "";
            foreach (TrimRange data in tl)
            {
                if (text != "")
                {
                    text = text + " ++ ";
                }
                text = text + "Trim(" + data.Start + "," + data.End + ")";
            }
            return text + "\r\n";
        }
        /// <summary>
        /// Used after a cancel that had saved: the current text moves into the old-trim box, and
        /// the text rebuilt from tl is shown in the saved colours.
        /// </summary>
        private void UpdateTrimStringFromSaveTrim(List<TrimRange> tl)
        {
            //読込
            TextBoxTrimAvsOld.Text = "[OLD: trim]\r\n" + TextBoxTrimAvs.Text;
            TextBoxTrimAvs.Text = MakeTrimTextFromTrimList(tl);

            TextBoxTrimAvs.Background = System.Windows.Media.Brushes.AliceBlue;
            TextBoxTrimAvs.Foreground = System.Windows.Media.Brushes.RoyalBlue;
        }
        /// <summary>
        /// After a viewer close, the previous text moves into the old-trim box and trimList is
        /// written as text. It gets the unsaved colours when change is set, the saved colours when
        /// only save is set, and black on white otherwise; unsaved takes precedence over saved.
        /// </summary>
        private void UpdateTrimString(bool change , bool save)
        {
            TextBoxTrimAvsOld.Text = "[OLD: trim]\r\n" + TextBoxTrimAvs.Text;
            TextBoxTrimAvs.Text = MakeTrimTextFromTrimList(trimList);
            if (change)
            {
                //未保存
                TextBoxTrimAvs.Foreground = System.Windows.Media.Brushes.Red;
                TextBoxTrimAvs.Background = System.Windows.Media.Brushes.AntiqueWhite;
            }
            else if (save)
            {
                TextBoxTrimAvs.Background = System.Windows.Media.Brushes.AliceBlue;
                TextBoxTrimAvs.Foreground = System.Windows.Media.Brushes.RoyalBlue;
            }
            else
            {
                TextBoxTrimAvs.Background = System.Windows.Media.Brushes.White;
                TextBoxTrimAvs.Foreground = System.Windows.Media.Brushes.Black;

            }
        }

        #endregion
        #endregion
        #region Option設定

        #region OptionSaveButton_Click
        //option_Button
        private void OptionDataPush(OptionWindow optionWindow)
        {
            // Copies every option from Settings.Instance into the option window's model and places
            // the window offset from the main window; the values are shown only after
            // UpdateGUISetting runs.
            optionWindow.IsNowInitialize = true;

            optionWindow.Left = this.Left + 20;
            optionWindow.Top = this.Top + 32;

            //一時ファイルから読み込み
            optionWindow.OptionSetting.UseTempFileFlag = Settings.Instance.UseTempMode;
            optionWindow.OptionSetting.TSAccessTest = Settings.Instance.IsTSAccessTest;
            //エラーメッセージ表示
            optionWindow.OptionSetting.ErrDialogDispFlag = Settings.Instance.IsErrCheck;
            //移動設定
            optionWindow.OptionSetting.IsTsMoveFlag = Settings.Instance.IsTsMove;
            optionWindow.OptionSetting.TsMoveDir = Settings.Instance.TsMovePath;
            optionWindow.OptionSetting.IsMoveOther = Settings.Instance.IsMoveOther;
            optionWindow.OptionSetting.IsTempMoveFlag = Settings.Instance.IsTempMove;
            optionWindow.OptionSetting.TempMoveDir = Settings.Instance.TempMovePath;
            optionWindow.OptionSetting.IsTempLog = Settings.Instance.IsTempLog;
            optionWindow.OptionSetting.IsTempFile = Settings.Instance.IsTempFile;
            optionWindow.OptionSetting.IsTempBak = Settings.Instance.IsTempBak;
            optionWindow.OptionSetting.IsTempKeyframe = Settings.Instance.IsTempKeyframe;

            optionWindow.OptionSetting.EndFrameSafeMargin = Settings.Instance.EndSafeMargin;

            optionWindow.OptionSetting.RctrlNum = Settings.Instance.CtrlRKeyMagnification;
            optionWindow.OptionSetting.LctrlNum = Settings.Instance.CtrlLKeyMagnification;
            optionWindow.OptionSetting.PageUpNum = Settings.Instance.PageUpNum;
            optionWindow.OptionSetting.PageDownNum = Settings.Instance.PageDownNum;
            optionWindow.OptionSetting.ArrowKeyU = Settings.Instance.ArrowKeyU;
            optionWindow.OptionSetting.ArrowKeyD = Settings.Instance.ArrowKeyD;
            optionWindow.OptionSetting.ArrowKeyL = Settings.Instance.ArrowKeyL;
            optionWindow.OptionSetting.ArrowKeyR = Settings.Instance.ArrowKeyR;

            optionWindow.OptionSetting.ThumbBufferNum = Settings.Instance.ThumbBufferNum;
            optionWindow.OptionSetting.ImageSavePath = Settings.Instance.ImagePath;

            optionWindow.OptionSetting.MouseRightButtonMagnification = Settings.Instance.MouseRightButtonMagnification;
            optionWindow.OptionSetting.IsRightButtonInc = Settings.Instance.IsRightButtonInc;

            //キー情報
            optionWindow.OptionSetting.LockNum0 = Settings.Instance.Num0_lock;
            optionWindow.OptionSetting.LockNum1 = Settings.Instance.Num1_lock;
            optionWindow.OptionSetting.LockNum2 = Settings.Instance.Num2_lock;
            optionWindow.OptionSetting.LockNum3 = Settings.Instance.Num3_lock;
            optionWindow.OptionSetting.LockNum4 = Settings.Instance.Num4_lock;
            optionWindow.OptionSetting.LockNum5 = Settings.Instance.Num5_lock;
            optionWindow.OptionSetting.LockNum6 = Settings.Instance.Num6_lock;
            optionWindow.OptionSetting.LockNum7 = Settings.Instance.Num7_lock;
            optionWindow.OptionSetting.LockNum8 = Settings.Instance.Num8_lock;
            optionWindow.OptionSetting.LockNum9 = Settings.Instance.Num9_lock;

            optionWindow.OptionSetting.FrameNum0 = Settings.Instance.Num0_frame;
            optionWindow.OptionSetting.FrameNum1 = Settings.Instance.Num1_frame;
            optionWindow.OptionSetting.FrameNum2 = Settings.Instance.Num2_frame;
            optionWindow.OptionSetting.FrameNum3 = Settings.Instance.Num3_frame;
            optionWindow.OptionSetting.FrameNum4 = Settings.Instance.Num4_frame;
            optionWindow.OptionSetting.FrameNum5 = Settings.Instance.Num5_frame;
            optionWindow.OptionSetting.FrameNum6 = Settings.Instance.Num6_frame;
            optionWindow.OptionSetting.FrameNum7 = Settings.Instance.Num7_frame;
            optionWindow.OptionSetting.FrameNum8 = Settings.Instance.Num8_frame;
            optionWindow.OptionSetting.FrameNum9 = Settings.Instance.Num9_frame;

            optionWindow.OptionSetting.CommentNum0 = Settings.Instance.Num0_Comment;
            optionWindow.OptionSetting.CommentNum1 = Settings.Instance.Num1_Comment;
            optionWindow.OptionSetting.CommentNum2 = Settings.Instance.Num2_Comment;
            optionWindow.OptionSetting.CommentNum3 = Settings.Instance.Num3_Comment;
            optionWindow.OptionSetting.CommentNum4 = Settings.Instance.Num4_Comment;
            optionWindow.OptionSetting.CommentNum5 = Settings.Instance.Num5_Comment;
            optionWindow.OptionSetting.CommentNum6 = Settings.Instance.Num6_Comment;
            optionWindow.OptionSetting.CommentNum7 = Settings.Instance.Num7_Comment;
            optionWindow.OptionSetting.CommentNum8 = Settings.Instance.Num8_Comment;
            optionWindow.OptionSetting.CommentNum9 = Settings.Instance.Num9_Comment;

            optionWindow.OptionSetting.FontColorSelectTrimF = Settings.Instance.FontColorSelectTrimF;
            optionWindow.OptionSetting.FontColorSelectTrimS = Settings.Instance.FontColorSelectTrimS;
            optionWindow.OptionSetting.FontColorSelectTrimE = Settings.Instance.FontColorSelectTrimE;
            optionWindow.OptionSetting.FontColorEndTrimF = Settings.Instance.FontColorEndTrimF;
            optionWindow.OptionSetting.FontColorEndTrimS = Settings.Instance.FontColorEndTrimS;
            optionWindow.OptionSetting.FontColorEndTrimE = Settings.Instance.FontColorEndTrimE;
            optionWindow.OptionSetting.FontColorOtherTrim = Settings.Instance.FontColorOtherTrimF;
            optionWindow.OptionSetting.BgColorSelectTrimF = Settings.Instance.BgColorSelectTrimF;
            optionWindow.OptionSetting.BgColorSelectTrimS = Settings.Instance.BgColorSelectTrimS;
            optionWindow.OptionSetting.BgColorSelectTrimE = Settings.Instance.BgColorSelectTrimE;
            optionWindow.OptionSetting.BgColorEndTrimF = Settings.Instance.BgColorEndTrimF;
            optionWindow.OptionSetting.BgColorEndTrimS = Settings.Instance.BgColorEndTrimS;
            optionWindow.OptionSetting.BgColorEndTrimE = Settings.Instance.BgColorEndTrimE;
            optionWindow.OptionSetting.BgColorOtherTrim = Settings.Instance.BgColorOtherTrimF;
            optionWindow.OptionSetting.IsCtrlReverse = Settings.Instance.IsCtrlReverse;

            optionWindow.OptionSetting.IsCloseMessageBoxSkip = Settings.Instance.IsCloseMessageBoxSkip;
            optionWindow.OptionSetting.IsKeyframeRaange = Settings.Instance.IsKeyframeRaange;

            optionWindow.OptionSetting.IsBeep = Settings.Instance.IsBeep;

            optionWindow.OptionSetting.TempMoveSelect = Settings.Instance.TempMoveSelect;

            optionWindow.OptionSetting.IsUseTrashBox = Settings.Instance.IsUseTrashBox;
            optionWindow.OptionSetting.IsThumbSizeCalc = Settings.Instance.IsThumbSizeCalc;
            optionWindow.OptionSetting.ThumbHeight = Settings.Instance.ThumbHeight;
            optionWindow.OptionSetting.ThumbWidth = Settings.Instance.ThumbWidth;
            optionWindow.OptionSetting.IsLeftKeyUpReDraw = Settings.Instance.IsLeftKeyUpReDraw;
        }
        /// <summary>
        /// Reverse of OptionDataPush: copies the model back into Settings.Instance. Nothing is
        /// written to disk here; that happens with the next config save.
        /// </summary>
        private void OptionDataPop(OptionWindow optionWindow)
        {
            //一時ファイルから読み込み
            Settings.Instance.UseTempMode = optionWindow.OptionSetting.UseTempFileFlag;
            Settings.Instance.IsTSAccessTest = optionWindow.OptionSetting.TSAccessTest;
            //エラーメッセージ表示
            Settings.Instance.IsErrCheck = optionWindow.OptionSetting.ErrDialogDispFlag;
            //移動設定
            Settings.Instance.IsTsMove = optionWindow.OptionSetting.IsTsMoveFlag;
            Settings.Instance.TsMovePath = optionWindow.OptionSetting.TsMoveDir;
            Settings.Instance.IsMoveOther = optionWindow.OptionSetting.IsMoveOther;
            Settings.Instance.IsTempMove = optionWindow.OptionSetting.IsTempMoveFlag;
            Settings.Instance.TempMovePath = optionWindow.OptionSetting.TempMoveDir;
            Settings.Instance.IsTempLog = optionWindow.OptionSetting.IsTempLog;
            Settings.Instance.IsTempFile = optionWindow.OptionSetting.IsTempFile;
            Settings.Instance.IsTempBak = optionWindow.OptionSetting.IsTempBak;
            Settings.Instance.IsTempKeyframe = optionWindow.OptionSetting.IsTempKeyframe;

            Settings.Instance.EndSafeMargin = optionWindow.OptionSetting.EndFrameSafeMargin;

            Settings.Instance.CtrlRKeyMagnification = optionWindow.OptionSetting.RctrlNum;
            Settings.Instance.CtrlLKeyMagnification = optionWindow.OptionSetting.LctrlNum;
            Settings.Instance.PageUpNum = optionWindow.OptionSetting.PageUpNum;
            Settings.Instance.PageDownNum = optionWindow.OptionSetting.PageDownNum;
            Settings.Instance.ArrowKeyU = optionWindow.OptionSetting.ArrowKeyU;
            Settings.Instance.ArrowKeyD = optionWindow.OptionSetting.ArrowKeyD;
            Settings.Instance.ArrowKeyL = optionWindow.OptionSetting.ArrowKeyL;
            Settings.Instance.ArrowKeyR = optionWindow.OptionSetting.ArrowKeyR;
            Settings.Instance.ThumbBufferNum = optionWindow.OptionSetting.ThumbBufferNum;
            Settings.Instance.ImagePath = optionWindow.OptionSetting.ImageSavePath;

            Settings.Instance.MouseRightButtonMagnification = optionWindow.OptionSetting.MouseRightButtonMagnification;
            Settings.Instance.IsRightButtonInc = optionWindow.OptionSetting.IsRightButtonInc;

            //キー情報
            Settings.Instance.Num0_lock = optionWindow.OptionSetting.LockNum0;
            Settings.Instance.Num1_lock = optionWindow.OptionSetting.LockNum1;
            Settings.Instance.Num2_lock = optionWindow.OptionSetting.LockNum2;
            Settings.Instance.Num3_lock = optionWindow.OptionSetting.LockNum3;
            Settings.Instance.Num4_lock = optionWindow.OptionSetting.LockNum4;
            Settings.Instance.Num5_lock = optionWindow.OptionSetting.LockNum5;
            Settings.Instance.Num6_lock = optionWindow.OptionSetting.LockNum6;
            Settings.Instance.Num7_lock = optionWindow.OptionSetting.LockNum7;
            Settings.Instance.Num8_lock = optionWindow.OptionSetting.LockNum8;
            Settings.Instance.Num9_lock = optionWindow.OptionSetting.LockNum9;

            Settings.Instance.Num0_frame = optionWindow.OptionSetting.FrameNum0;
            Settings.Instance.Num1_frame = optionWindow.OptionSetting.FrameNum1;
            Settings.Instance.Num2_frame = optionWindow.OptionSetting.FrameNum2;
            Settings.Instance.Num3_frame = optionWindow.OptionSetting.FrameNum3;
            Settings.Instance.Num4_frame = optionWindow.OptionSetting.FrameNum4;
            Settings.Instance.Num5_frame = optionWindow.OptionSetting.FrameNum5;
            Settings.Instance.Num6_frame = optionWindow.OptionSetting.FrameNum6;
            Settings.Instance.Num7_frame = optionWindow.OptionSetting.FrameNum7;
            Settings.Instance.Num8_frame = optionWindow.OptionSetting.FrameNum8;
            Settings.Instance.Num9_frame = optionWindow.OptionSetting.FrameNum9;

            Settings.Instance.Num0_Comment = optionWindow.OptionSetting.CommentNum0;
            Settings.Instance.Num1_Comment = optionWindow.OptionSetting.CommentNum1;
            Settings.Instance.Num2_Comment = optionWindow.OptionSetting.CommentNum2;
            Settings.Instance.Num3_Comment = optionWindow.OptionSetting.CommentNum3;
            Settings.Instance.Num4_Comment = optionWindow.OptionSetting.CommentNum4;
            Settings.Instance.Num5_Comment = optionWindow.OptionSetting.CommentNum5;
            Settings.Instance.Num6_Comment = optionWindow.OptionSetting.CommentNum6;
            Settings.Instance.Num7_Comment = optionWindow.OptionSetting.CommentNum7;
            Settings.Instance.Num8_Comment = optionWindow.OptionSetting.CommentNum8;
            Settings.Instance.Num9_Comment = optionWindow.OptionSetting.CommentNum9;

            Settings.Instance.FontColorSelectTrimF = optionWindow.OptionSetting.FontColorSelectTrimF;
            Settings.Instance.FontColorSelectTrimS = optionWindow.OptionSetting.FontColorSelectTrimS;
            Settings.Instance.FontColorSelectTrimE = optionWindow.OptionSetting.FontColorSelectTrimE;
            Settings.Instance.FontColorEndTrimF = optionWindow.OptionSetting.FontColorEndTrimF;
            Settings.Instance.FontColorEndTrimS = optionWindow.OptionSetting.FontColorEndTrimS;
            Settings.Instance.FontColorEndTrimE = optionWindow.OptionSetting.FontColorEndTrimE;
            Settings.Instance.FontColorOtherTrimF = optionWindow.OptionSetting.FontColorOtherTrim;
            Settings.Instance.BgColorSelectTrimF = optionWindow.OptionSetting.BgColorSelectTrimF;
            Settings.Instance.BgColorSelectTrimS = optionWindow.OptionSetting.BgColorSelectTrimS;
            Settings.Instance.BgColorSelectTrimE = optionWindow.OptionSetting.BgColorSelectTrimE;
            Settings.Instance.BgColorEndTrimF = optionWindow.OptionSetting.BgColorEndTrimF;
            Settings.Instance.BgColorEndTrimS = optionWindow.OptionSetting.BgColorEndTrimS;
            Settings.Instance.BgColorEndTrimE = optionWindow.OptionSetting.BgColorEndTrimE;
            Settings.Instance.BgColorOtherTrimF = optionWindow.OptionSetting.BgColorOtherTrim;
            Settings.Instance.IsCtrlReverse = optionWindow.OptionSetting.IsCtrlReverse;

            Settings.Instance.IsCloseMessageBoxSkip = optionWindow.OptionSetting.IsCloseMessageBoxSkip;

            Settings.Instance.IsKeyframeRaange = optionWindow.OptionSetting.IsKeyframeRaange;

            Settings.Instance.IsBeep = optionWindow.OptionSetting.IsBeep;
            Settings.Instance.TempMoveSelect = optionWindow.OptionSetting.TempMoveSelect;

            Settings.Instance.IsUseTrashBox = optionWindow.OptionSetting.IsUseTrashBox;
            Settings.Instance.ThumbWidth = optionWindow.OptionSetting.ThumbWidth;
            Settings.Instance.ThumbHeight = optionWindow.OptionSetting.ThumbHeight;
            Settings.Instance.IsThumbSizeCalc = optionWindow.OptionSetting.IsThumbSizeCalc;
            Settings.Instance.IsLeftKeyUpReDraw = optionWindow.OptionSetting.IsLeftKeyUpReDraw;
        }
        /// <summary>
        /// Fills the modal option window from the settings, shows it, and copies the values back
        /// only when it reports IsOptionChanged; otherwise closing it discards the edits.
        /// </summary>
        private void OpenOptionWindow()
        {
            OptionWindow optionWindow = new OptionWindow();
            optionWindow.Owner = Window.GetWindow(this);
            //------------------------------------
            // 初期化中フラグ
            optionWindow.IsNowInitialize = false;
            //------------------------------
            //書き込み
            OptionDataPush(optionWindow);
            //display
            optionWindow.UpdateGUISetting();

            //------------------
            WriteLog("Open Option Window");
            optionWindow.ShowDialog();
            //------------------
            //OKで帰ってきた時の処理のみ
            if (optionWindow.IsOptionChanged)
            {
                OptionDataPop(optionWindow);
            }
            WriteLog("Optin Window Closed");
        }
        private void OptionButton_Click(object sender, RoutedEventArgs e)
        {
            OpenOptionWindow();
        }
        #endregion
        #endregion
        #endregion

    }
}
