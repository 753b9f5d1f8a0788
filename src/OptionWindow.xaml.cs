/*
 * Edits an OptionInfo settings object in a WPF window. UpdateGUISetting copies its values into the
 * controls and records a baseline. The user then edits them under keystroke filters and
 * TextChanged normalizers. On close, SaveOption reads every control back, compares the result with
 * the baseline and asks whether to apply the change. Two flags coordinate the handlers:
 * IsNowInitialize keeps them idle until loading is nearly done, and IsThumbSizeCalcNow stops the
 * 16:9 thumbnail lock from feeding back on itself. Colors live as strings in their buttons'
 * Content between load and save, and UpdateGUISetting must run first or the TextChanged handlers
 * stay inactive.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using System.Windows.Input;
using System.Windows.Forms;

using System.Text.RegularExpressions;

namespace TrimViewer
{
    public partial class OptionWindow : System.Windows.Window
    {
        /// <summary>
        /// Holds the settings being edited. UpdateGUISetting reads each value from it into the
        /// controls, and SaveOption writes the control values back into it on close. Fill it before
        /// calling UpdateGUISetting; after the window closes it holds what the controls last
        /// showed.
        /// </summary>
        public OptionInfo OptionSetting = new OptionInfo();
        /// <summary>
        /// Baseline paired with OptionSetting by the DeepCopy call in UpdateGUISetting. SaveOption
        /// compares OptionSetting against it with Equals, and only a difference raises
        /// IsOptionChanged.
        /// </summary>
        private OptionInfo OptionSettingBackup = new OptionInfo();

        /// <summary>
        /// Set to true by SaveOption when the settings differ from the baseline. The closing prompt
        /// then overwrites it with the user's answer: true for Yes, false for No or Cancel.
        /// </summary>
        public bool IsOptionChanged = false;
        /// <summary>
        /// Starts true so every handler that checks it returns early while UpdateGUISetting fills
        /// the text boxes. Without it, the normalizer would rewrite the loaded values and the 16:9
        /// lock could alter them. It turns false near the end of UpdateGUISetting, so that method
        /// has to run before user edits are normalized.
        /// </summary>
        public bool IsNowInitialize = true;

        /// <summary>
        /// Re-entry guard for the 16:9 thumbnail lock. It is set around each programmatic write to
        /// the width or height box, so the other box's TextChanged handler returns instead of
        /// recomputing back.
        /// </summary>
        private bool IsThumbSizeCalcNow = false;

        public OptionWindow()
        {
            InitializeComponent();
        }

        //通知音などの処理
        private void SoundPlayErrorAsync()
        {
            // 音鳴らさないように指定されてたら
            if (CheckBoxNoticeBeep.IsChecked != true)
            {
                // Returns before any task is queued, so unchecking the notice box silences the
                // error sound raised from the signed numeric input filter.
                return;
            }

            // Playback runs on a pool thread so the keystroke handler that called this returns at
            // once. CheckBoxNoticeBeep is read before Task.Run, on the UI thread, because WPF
            // controls can't be touched from inside the task.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {

                    // If this fixed Windows media file exists it is played; otherwise the system
                    // Exclamation sound is used. Any exception from either path is swallowed
                    // inside the task, so a sound failure never reaches the UI.
                    string ErrSoundPath = "C:\\Windows\\Media\\Windows Balloon.wav";
                    if (System.IO.File.Exists(ErrSoundPath))
                    {
                        new System.Media.SoundPlayer(ErrSoundPath).Play();
                    }
                    else
                    {
                        System.Media.SystemSounds.Exclamation.Play();
                    }

                }
                catch
                {
                    // 何もしない
                }

            });

        }


        #region OptionWindowのボタン表示も色設定用処理
        /// <summary>
        /// Shows a font color on its button: the button text is drawn in that color, and the same
        /// string becomes the button's Content. SaveOption casts Content back as the stored value,
        /// so Content is where the edited color string lives between load and save.
        /// </summary>
        private void ConvStringToBrushFont(string backcol, System.Windows.Controls.Button btn)
        {
            System.Windows.Media.BrushConverter bc = new System.Windows.Media.BrushConverter();
            btn.Foreground = (System.Windows.Media.Brush)bc.ConvertFromString(backcol);
            btn.Content = backcol;
        }

        /// <summary>
        /// Background variant: the button face is painted in the color and its text is drawn with
        /// the passed brush, so the color string stays legible. As with the font variant, Content
        /// keeps the string that SaveOption reads back.
        /// </summary>
        private void ConvStringToBrushBG(string backcol, System.Windows.Controls.Button btn, Brush br)
        {
            System.Windows.Media.BrushConverter bc = new System.Windows.Media.BrushConverter();
            btn.Foreground = br;
            btn.Background = (System.Windows.Media.Brush)bc.ConvertFromString(backcol);
            btn.Content = backcol;

        }
        #endregion

        #region OptionWindow更新＆保存処理
        /// <summary>
        /// Copies every OptionSetting value into the controls, clamps the temp-move selection,
        /// records the comparison baseline, clears IsOptionChanged and then enables the TextChanged
        /// handlers. Most text boxes are filled while IsNowInitialize is still true, so their
        /// handlers don't normalize what is loaded.
        /// </summary>
        public void UpdateGUISetting()
        {
            //メインのオプション
            CheckBoxMainUseTempFile.IsChecked = OptionSetting.UseTempFileFlag;
            CheckBoxTSAccessTest.IsChecked = OptionSetting.TSAccessTest;
            CheckBoxErrDialog.IsChecked = OptionSetting.ErrDialogDispFlag;

            //移動オプション
            CheckBoxTsMove.IsChecked = OptionSetting.IsTsMoveFlag;
            TextBoxTsMoveDir.Text = OptionSetting.TsMoveDir;

            CheckBoxTsMoveOther.IsChecked = OptionSetting.IsMoveOther;

            CheckBoxTempMove.IsChecked = OptionSetting.IsTempMoveFlag;
            TextBoxTempMoveDir.Text = OptionSetting.TempMoveDir;
            CheckBoxMoveLog.IsChecked = OptionSetting.IsTempLog;
            CheckBoxMoveTemp.IsChecked = OptionSetting.IsTempFile;
            CheckBoxMoveBak.IsChecked = OptionSetting.IsTempBak;
            CheckBoxMoveKeyframe.IsChecked = OptionSetting.IsTempKeyframe;

            //ビューアーのオプション
            TextBoxEndFrameSafeMargin.Text = OptionSetting.EndFrameSafeMargin.ToString();
            // Integers are shown with ToString and parsed again only in SaveOption. There, text
            // that won't parse falls back to a fixed default for each field.
            TextBoxRctrlNum.Text = OptionSetting.RctrlNum.ToString();
            TextBoxLctrlNum.Text = OptionSetting.LctrlNum.ToString();
            TextBoxPageUpNum.Text = OptionSetting.PageUpNum.ToString();
            TextBoxPageDownNum.Text = OptionSetting.PageDownNum.ToString();
            TextBoxArrowKeyU.Text = OptionSetting.ArrowKeyU.ToString();
            TextBoxArrowKeyD.Text = OptionSetting.ArrowKeyD.ToString();
            TextBoxArrowKeyL.Text = OptionSetting.ArrowKeyL.ToString();
            TextBoxArrowKeyR.Text = OptionSetting.ArrowKeyR.ToString();

            TextBoxThumbBufferNum.Text = OptionSetting.ThumbBufferNum.ToString();

            TextBoxImageSavePath.Text = OptionSetting.ImageSavePath;

            TextBoxRightButtonMagnification.Text = OptionSetting.MouseRightButtonMagnification.ToString();
            CheckBoxMouseRightButtonInc.IsChecked = OptionSetting.IsRightButtonInc;

            CheckBoxLockNum0.IsChecked = OptionSetting.LockNum0;
            CheckBoxLockNum1.IsChecked = OptionSetting.LockNum1;
            CheckBoxLockNum2.IsChecked = OptionSetting.LockNum2;
            CheckBoxLockNum3.IsChecked = OptionSetting.LockNum3;
            CheckBoxLockNum4.IsChecked = OptionSetting.LockNum4;
            CheckBoxLockNum5.IsChecked = OptionSetting.LockNum5;
            CheckBoxLockNum6.IsChecked = OptionSetting.LockNum6;
            CheckBoxLockNum7.IsChecked = OptionSetting.LockNum7;
            CheckBoxLockNum8.IsChecked = OptionSetting.LockNum8;
            CheckBoxLockNum9.IsChecked = OptionSetting.LockNum9;

            TextBoxFrameNum0.Text = OptionSetting.FrameNum0.ToString();
            TextBoxFrameNum1.Text = OptionSetting.FrameNum1.ToString();
            TextBoxFrameNum2.Text = OptionSetting.FrameNum2.ToString();
            TextBoxFrameNum3.Text = OptionSetting.FrameNum3.ToString();
            TextBoxFrameNum4.Text = OptionSetting.FrameNum4.ToString();
            TextBoxFrameNum5.Text = OptionSetting.FrameNum5.ToString();
            TextBoxFrameNum6.Text = OptionSetting.FrameNum6.ToString();
            TextBoxFrameNum7.Text = OptionSetting.FrameNum7.ToString();
            TextBoxFrameNum8.Text = OptionSetting.FrameNum8.ToString();
            TextBoxFrameNum9.Text = OptionSetting.FrameNum9.ToString();
            // Time labels use the absolute frame count, so an offset of -300 shows the same
            // 00:00:10.010 as +300.
            TextBlockTimeNum0.Text = GetFrameToTimeSpan(Math.Abs(OptionSetting.FrameNum0));
            TextBlockTimeNum1.Text = GetFrameToTimeSpan(Math.Abs(OptionSetting.FrameNum1));
            TextBlockTimeNum2.Text = GetFrameToTimeSpan(Math.Abs(OptionSetting.FrameNum2));
            TextBlockTimeNum3.Text = GetFrameToTimeSpan(Math.Abs(OptionSetting.FrameNum3));
            TextBlockTimeNum4.Text = GetFrameToTimeSpan(Math.Abs(OptionSetting.FrameNum4));
            TextBlockTimeNum5.Text = GetFrameToTimeSpan(Math.Abs(OptionSetting.FrameNum5));
            TextBlockTimeNum6.Text = GetFrameToTimeSpan(Math.Abs(OptionSetting.FrameNum6));
            TextBlockTimeNum7.Text = GetFrameToTimeSpan(Math.Abs(OptionSetting.FrameNum7));
            TextBlockTimeNum8.Text = GetFrameToTimeSpan(Math.Abs(OptionSetting.FrameNum8));
            TextBlockTimeNum9.Text = GetFrameToTimeSpan(Math.Abs(OptionSetting.FrameNum9));

            TextBlockCommentNum0.Text = OptionSetting.CommentNum0;
            TextBlockCommentNum1.Text = OptionSetting.CommentNum1;
            TextBlockCommentNum2.Text = OptionSetting.CommentNum2;
            TextBlockCommentNum3.Text = OptionSetting.CommentNum3;
            TextBlockCommentNum4.Text = OptionSetting.CommentNum4;

            TextBlockCommentNum5.Text = OptionSetting.CommentNum5;
            TextBlockCommentNum6.Text = OptionSetting.CommentNum6;
            TextBlockCommentNum7.Text = OptionSetting.CommentNum7;
            TextBlockCommentNum8.Text = OptionSetting.CommentNum8;
            TextBlockCommentNum9.Text = OptionSetting.CommentNum9;


            // カラー
            ConvStringToBrushFont(OptionSetting.FontColorSelectTrimF, ButtonFontColorSelectTrimF);
            // Color strings go through BrushConverter, so each stored value has to be a string WPF
            // can convert to a brush, such as a #AARRGGBB value.
            ConvStringToBrushFont(OptionSetting.FontColorSelectTrimS, ButtonFontColorSelectTrimS);
            ConvStringToBrushFont(OptionSetting.FontColorSelectTrimE, ButtonFontColorSelectTrimE);
            ConvStringToBrushFont(OptionSetting.FontColorEndTrimF, ButtonFontColorEndTrimF);
            ConvStringToBrushFont(OptionSetting.FontColorEndTrimS, ButtonFontColorEndTrimS);
            ConvStringToBrushFont(OptionSetting.FontColorEndTrimE, ButtonFontColorEndTrimE);
            ConvStringToBrushFont(OptionSetting.FontColorOtherTrim, ButtonFontColorOtherTrim);

            // Background buttons always get black text, whatever their background color.
            ConvStringToBrushBG(OptionSetting.BgColorSelectTrimF, ButtonBgColorSelectTrimF, System.Windows.Media.Brushes.Black);
            ConvStringToBrushBG(OptionSetting.BgColorSelectTrimS, ButtonBgColorSelectTrimS, System.Windows.Media.Brushes.Black);
            ConvStringToBrushBG(OptionSetting.BgColorSelectTrimE, ButtonBgColorSelectTrimE, System.Windows.Media.Brushes.Black);
            ConvStringToBrushBG(OptionSetting.BgColorEndTrimF, ButtonBgColorEndTrimF, System.Windows.Media.Brushes.Black);
            ConvStringToBrushBG(OptionSetting.BgColorEndTrimS, ButtonBgColorEndTrimS, System.Windows.Media.Brushes.Black);
            ConvStringToBrushBG(OptionSetting.BgColorEndTrimE, ButtonBgColorEndTrimE, System.Windows.Media.Brushes.Black);
            ConvStringToBrushBG(OptionSetting.BgColorOtherTrim, ButtonBgColorOtherTrim, System.Windows.Media.Brushes.Black);

            //ビューアー「操作」表示の選択
            CheckBoxCtrlReverse.IsChecked = OptionSetting.IsCtrlReverse;

            CheckBoxCloseMessageBoxSkip.IsChecked = OptionSetting.IsCloseMessageBoxSkip;
            CheckBoxKeyframeRaange.IsChecked = OptionSetting.IsKeyframeRaange;

            CheckBoxNoticeBeep.IsChecked = OptionSetting.IsBeep;

            // TempMoveSelect is clamped to 0..2 and written back into OptionSetting, so a stored
            // -1 becomes 0 and a 5 becomes 2. This happens before the baseline is taken, so the
            // clamp alone does not count as a change on close.
            if (OptionSetting.TempMoveSelect < 0)
            {
                OptionSetting.TempMoveSelect = 0;
            }
            if (OptionSetting.TempMoveSelect > 2)
            {
                OptionSetting.TempMoveSelect = 2;
            }
            ComboBoxTempMove.SelectedIndex = OptionSetting.TempMoveSelect;

            CheckBoxUseTrashBox.IsChecked = OptionSetting.IsUseTrashBox;

            //内部用のオプションも更新
            //後でイベント設定してアクセス
            OptionSetting.DeepCopy(OptionSettingBackup);
            // The baseline is taken after the clamp and IsOptionChanged is cleared here, so only
            // edits made after this point can make SaveOption report a change.
            IsOptionChanged = false;

            // From here on, the TextChanged and Checked handlers run.
            IsNowInitialize = false;

            // IsThumbSizeCalcNow keeps the 16:9 lock from recomputing the saved width and height
            // while they are loaded.
            IsThumbSizeCalcNow = true;
            ThumbSizeLink.IsChecked = OptionSetting.IsThumbSizeCalc;
            // Height is written before width. With the guard set, neither write triggers the ratio
            // recalculation, so a stored pair such as 200 by 100 is shown as it is even when the
            // lock is on.
            TextBoxThumbHeight.Text = OptionSetting.ThumbHeight.ToString();
            TextBoxThumbWidth.Text = OptionSetting.ThumbWidth.ToString();
            IsThumbSizeCalcNow = false;

            CheckBoxLeftKeyUp.IsChecked = OptionSetting.IsLeftKeyUpReDraw;


        }

        /// <summary>
        /// Reads each control back into OptionSetting, replacing unparsable numbers with defaults,
        /// then compares the result with the baseline. This method only ever sets IsOptionChanged
        /// to true; the closing handler resets it from the user's answer. IsChecked.Value requires
        /// each checkbox to hold true or false, because a null state would throw.
        /// </summary>
        private void SaveOption()
        {
            OptionSetting.UseTempFileFlag = CheckBoxMainUseTempFile.IsChecked.Value;
            OptionSetting.TSAccessTest = CheckBoxTSAccessTest.IsChecked.Value;

            OptionSetting.ErrDialogDispFlag = CheckBoxErrDialog.IsChecked.Value;

            OptionSetting.IsTsMoveFlag = CheckBoxTsMove.IsChecked.Value;
            OptionSetting.TsMoveDir = TextBoxTsMoveDir.Text;

            OptionSetting.IsMoveOther = CheckBoxTsMoveOther.IsChecked.Value;

            OptionSetting.IsTempMoveFlag = CheckBoxTempMove.IsChecked.Value;
            OptionSetting.TempMoveDir = TextBoxTempMoveDir.Text;
            OptionSetting.IsTempLog = CheckBoxMoveLog.IsChecked.Value;
            OptionSetting.IsTempFile = CheckBoxMoveTemp.IsChecked.Value;
            OptionSetting.IsTempBak = CheckBoxMoveBak.IsChecked.Value;
            OptionSetting.IsTempKeyframe = CheckBoxMoveKeyframe.IsChecked.Value;

            int wInt;

            // Each TryParse line yields the parsed value, or the default after the colon when the
            // text is empty or not an integer. For example, an empty margin box saves 60 and an
            // empty right-control box saves 3.
            wInt = Int32.TryParse(TextBoxEndFrameSafeMargin.Text, out wInt) ? wInt : 60;
            OptionSetting.EndFrameSafeMargin = wInt;

            wInt = Int32.TryParse(TextBoxRctrlNum.Text, out wInt) ? wInt : 3;
            OptionSetting.RctrlNum = wInt;

            wInt = Int32.TryParse(TextBoxLctrlNum.Text, out wInt) ? wInt : 12;
            OptionSetting.LctrlNum = wInt;

            wInt = Int32.TryParse(TextBoxPageUpNum.Text, out wInt) ? wInt : 150;
            OptionSetting.PageUpNum = wInt;

            wInt = Int32.TryParse(TextBoxPageDownNum.Text, out wInt) ? wInt : 150;
            OptionSetting.PageDownNum = wInt;

            wInt = Int32.TryParse(TextBoxArrowKeyU.Text, out wInt) ? wInt : 30;
            OptionSetting.ArrowKeyU = wInt;

            wInt = Int32.TryParse(TextBoxArrowKeyD.Text, out wInt) ? wInt : 30;
            OptionSetting.ArrowKeyD = wInt;

            wInt = Int32.TryParse(TextBoxArrowKeyL.Text, out wInt) ? wInt : 1;
            OptionSetting.ArrowKeyL = wInt;

            wInt = Int32.TryParse(TextBoxArrowKeyR.Text, out wInt) ? wInt : 1;
            OptionSetting.ArrowKeyR = wInt;

            uint wUint;
            // The buffer count is parsed as unsigned, so text such as "-5" fails and 128 is saved.
            wUint = UInt32.TryParse(TextBoxThumbBufferNum.Text, out wUint) ? wUint : 128;
            OptionSetting.ThumbBufferNum = wUint;

            OptionSetting.ImageSavePath = TextBoxImageSavePath.Text;

            // The magnification box accepts only the typed digits 1 to 9; an empty box saves 1.
            wInt = Int32.TryParse(TextBoxRightButtonMagnification.Text, out wInt) ? wInt : 1;
            OptionSetting.MouseRightButtonMagnification = wInt;
            OptionSetting.IsRightButtonInc = CheckBoxMouseRightButtonInc.IsChecked.Value;

            OptionSetting.LockNum0 = CheckBoxLockNum0.IsChecked.Value;
            OptionSetting.LockNum1 = CheckBoxLockNum1.IsChecked.Value;
            OptionSetting.LockNum2 = CheckBoxLockNum2.IsChecked.Value;
            OptionSetting.LockNum3 = CheckBoxLockNum3.IsChecked.Value;
            OptionSetting.LockNum4 = CheckBoxLockNum4.IsChecked.Value;
            OptionSetting.LockNum5 = CheckBoxLockNum5.IsChecked.Value;
            OptionSetting.LockNum6 = CheckBoxLockNum6.IsChecked.Value;
            OptionSetting.LockNum7 = CheckBoxLockNum7.IsChecked.Value;
            OptionSetting.LockNum8 = CheckBoxLockNum8.IsChecked.Value;
            OptionSetting.LockNum9 = CheckBoxLockNum9.IsChecked.Value;

            // Frame offsets may be negative; an empty or invalid box saves 0.
            wInt = Int32.TryParse(TextBoxFrameNum0.Text, out wInt) ? wInt : 0;
            OptionSetting.FrameNum0 = wInt;

            wInt = Int32.TryParse(TextBoxFrameNum1.Text, out wInt) ? wInt : 0;
            OptionSetting.FrameNum1 = wInt;

            wInt = Int32.TryParse(TextBoxFrameNum2.Text, out wInt) ? wInt : 0;
            OptionSetting.FrameNum2 = wInt;

            wInt = Int32.TryParse(TextBoxFrameNum3.Text, out wInt) ? wInt : 0;
            OptionSetting.FrameNum3 = wInt;

            wInt = Int32.TryParse(TextBoxFrameNum4.Text, out wInt) ? wInt : 0;
            OptionSetting.FrameNum4 = wInt;

            wInt = Int32.TryParse(TextBoxFrameNum5.Text, out wInt) ? wInt : 0;
            OptionSetting.FrameNum5 = wInt;

            wInt = Int32.TryParse(TextBoxFrameNum6.Text, out wInt) ? wInt : 0;
            OptionSetting.FrameNum6 = wInt;

            wInt = Int32.TryParse(TextBoxFrameNum7.Text, out wInt) ? wInt : 0;
            OptionSetting.FrameNum7 = wInt;

            wInt = Int32.TryParse(TextBoxFrameNum8.Text, out wInt) ? wInt : 0;
            OptionSetting.FrameNum8 = wInt;

            wInt = Int32.TryParse(TextBoxFrameNum9.Text, out wInt) ? wInt : 0;
            OptionSetting.FrameNum9 = wInt;

            // Comments are stored as typed, with no parsing or trimming.
            OptionSetting.CommentNum0 = TextBlockCommentNum0.Text;
            OptionSetting.CommentNum1 = TextBlockCommentNum1.Text;
            OptionSetting.CommentNum2 = TextBlockCommentNum2.Text;
            OptionSetting.CommentNum3 = TextBlockCommentNum3.Text;
            OptionSetting.CommentNum4 = TextBlockCommentNum4.Text;
            OptionSetting.CommentNum5 = TextBlockCommentNum5.Text;
            OptionSetting.CommentNum6 = TextBlockCommentNum6.Text;
            OptionSetting.CommentNum7 = TextBlockCommentNum7.Text;
            OptionSetting.CommentNum8 = TextBlockCommentNum8.Text;
            OptionSetting.CommentNum9 = TextBlockCommentNum9.Text;

            // カラー
            OptionSetting.FontColorSelectTrimF = (string)ButtonFontColorSelectTrimF.Content;
            // Color values come straight from the button Content strings set by the converters and
            // color pickers. The cast assumes Content is still a string.
            OptionSetting.FontColorSelectTrimS = (string)ButtonFontColorSelectTrimS.Content;
            OptionSetting.FontColorSelectTrimE = (string)ButtonFontColorSelectTrimE.Content;
            OptionSetting.FontColorEndTrimF = (string)ButtonFontColorEndTrimF.Content;
            OptionSetting.FontColorEndTrimS = (string)ButtonFontColorEndTrimS.Content;
            OptionSetting.FontColorEndTrimE = (string)ButtonFontColorEndTrimE.Content;
            OptionSetting.FontColorOtherTrim = (string)ButtonFontColorOtherTrim.Content;

            OptionSetting.BgColorSelectTrimF = (string)ButtonBgColorSelectTrimF.Content;
            OptionSetting.BgColorSelectTrimS = (string)ButtonBgColorSelectTrimS.Content;
            OptionSetting.BgColorSelectTrimE = (string)ButtonBgColorSelectTrimE.Content;
            OptionSetting.BgColorEndTrimF = (string)ButtonBgColorEndTrimF.Content;
            OptionSetting.BgColorEndTrimS = (string)ButtonBgColorEndTrimS.Content;
            OptionSetting.BgColorEndTrimE = (string)ButtonBgColorEndTrimE.Content;
            OptionSetting.BgColorOtherTrim = (string)ButtonBgColorOtherTrim.Content;

            //ビューアー「操作」表示の選択
            OptionSetting.IsCtrlReverse = CheckBoxCtrlReverse.IsChecked.Value;

            OptionSetting.IsCloseMessageBoxSkip = CheckBoxCloseMessageBoxSkip.IsChecked.Value;
            OptionSetting.IsKeyframeRaange = CheckBoxKeyframeRaange.IsChecked.Value;

            OptionSetting.IsBeep = CheckBoxNoticeBeep.IsChecked.Value;

            // SelectedIndex is saved as it is. With nothing selected it would be -1, which
            // UpdateGUISetting clamps to 0 the next time the window is filled.
            OptionSetting.TempMoveSelect = ComboBoxTempMove.SelectedIndex;

            OptionSetting.IsUseTrashBox = CheckBoxUseTrashBox.IsChecked.Value;

            // Thumbnail width is clamped to 16..640 and height to 9..360, which matches 16:9 at
            // both ends. A box that fails to parse yields 0 and is raised to the minimum, so an
            // empty width saves 16. The two clamps are independent, so a saved pair need not keep
            // the ratio.
            wInt = Int32.TryParse(TextBoxThumbWidth.Text, out wInt) ? wInt : 0;
            if (wInt < 16)
            {
                wInt = 16;
            }
            if (wInt > 640)
            {
                wInt = 640;
            }
            OptionSetting.ThumbWidth = wInt;
            wInt = Int32.TryParse(TextBoxThumbHeight.Text, out wInt) ? wInt : 0;
            if (wInt < 9)
            {
                wInt = 9;
            }
            if (wInt > 360)
            {
                wInt = 360;
            }
            OptionSetting.ThumbHeight = wInt;
            OptionSetting.IsThumbSizeCalc = ThumbSizeLink.IsChecked.Value;

            OptionSetting.IsLeftKeyUpReDraw = CheckBoxLeftKeyUp.IsChecked.Value;

            //外ウィンドウ閉じる可否のフラグだけ先に判定しておく
            if (!OptionSetting.Equals(OptionSettingBackup))
            {
                // Equals decides whether the close prompt appears. Identical settings leave the
                // flag as it was, and the window closes without a question.
                IsOptionChanged = true;
            }
        }
        #endregion

        #region OptionWindowウィンドウイベント
        /// <summary>
        /// Runs on every close, Escape included. SaveOption first writes the controls into
        /// OptionSetting, and the user is asked only if that produced a difference. Yes keeps
        /// IsOptionChanged true, No sets it false, and Cancel sets it false and cancels the close.
        /// After Cancel, the next close attempt calls SaveOption again and compares afresh.
        /// </summary>
        private void OptionWindowRoot_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            //Option内容を全て保存する
            SaveOption();

            if (IsOptionChanged)
            {
                MessageBoxResult ret;
                // The Question icon is shown only when the notice checkbox is checked; the message
                // and buttons are otherwise the same.
                if (CheckBoxNoticeBeep.IsChecked == true)
                {
                    ret = System.Windows.MessageBox.Show("Optionが変更されています反映しますか？", "設定画面を閉じます", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                }
                else
                {
                    ret = System.Windows.MessageBox.Show("Optionが変更されています反映しますか？", "設定画面を閉じます", MessageBoxButton.YesNoCancel);
                }
                // 「いいえ」が選ばれたら
                if (ret == MessageBoxResult.No)
                {
                    IsOptionChanged = false;
                }
                else if (ret == MessageBoxResult.Cancel)
                {
                    IsOptionChanged = false;
                    // Cancelling the event keeps the window open with its edits intact.
                    e.Cancel = true;
                }
                else
                {
                    IsOptionChanged = true;
                }
            }
        }

        private void OptionWindowRoot_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            //Escキーで閉じる
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Close raises Closing, so Escape goes through the same save and prompt as any
                // other close.
                this.Close();
            }
        }

        #endregion

        #region ファイルダイアログ系処理
        //フォルダ保存ダイアログボックス
        private void ImageSaveDialog_WinForm()
        {

            // The dialog starts in the image folder held by Settings.Instance, or in the user's
            // Pictures folder when that path is empty. On OK, the choice is written at once to
            // Settings.Instance and to the text box. The text box value reaches OptionSetting only
            // through SaveOption.
            using (var ofd = new System.Windows.Forms.FolderBrowserDialog()
            {
                Description = "静止画を保存するフォルダを指定してください",
                RootFolder = Environment.SpecialFolder.MyComputer,
                SelectedPath = (Settings.Instance.ImagePath == "" ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyPictures) : Settings.Instance.ImagePath),
                ShowNewFolderButton = true
            })
            {

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Settings.Instance.ImagePath = ofd.SelectedPath;
                    TextBoxImageSavePath.Text = ofd.SelectedPath;
                }
            }
        }
        private void ButtonImagePath_Click(object sender, RoutedEventArgs e)
        {
            ImageSaveDialog_WinForm();
        }

        private void MoveTsDialog_WinForm()
        {
            // Same pattern as the image folder dialog, with Videos as the starting folder when no
            // move path is stored.
            using (var ofd = new System.Windows.Forms.FolderBrowserDialog()
            {
                Description = "エンコードファイルの移動先フォルダを指定してください",
                RootFolder = Environment.SpecialFolder.MyComputer,
                SelectedPath = (Settings.Instance.TsMovePath == "" ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyVideos) : Settings.Instance.TsMovePath),
                ShowNewFolderButton = true
            })
            {

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Settings.Instance.TsMovePath = ofd.SelectedPath;
                    TextBoxTsMoveDir.Text = ofd.SelectedPath;
                }
            }
        }
        private void ButtonMoveMoviePath_Click(object sender, RoutedEventArgs e)
        {
            MoveTsDialog_WinForm();
        }


        private void MoveTempDialog_WinForm()
        {
            // Same pattern again, starting in Documents when no temp move path is stored.
            using (var ofd = new System.Windows.Forms.FolderBrowserDialog()
            {
                Description = "作業ファイルの移動先フォルダを指定してください",
                RootFolder = Environment.SpecialFolder.MyComputer,
                SelectedPath = (Settings.Instance.TempMovePath == "" ? System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments) : Settings.Instance.TempMovePath),
                ShowNewFolderButton = true
            })
            {

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Settings.Instance.TempMovePath = ofd.SelectedPath;
                    TextBoxTempMoveDir.Text = ofd.SelectedPath;
                }
            }
        }
        private void ButtonMoveTempPath_Click(object sender, RoutedEventArgs e)
        {
            MoveTempDialog_WinForm();
        }

        /// <summary>
        /// The directory box, browse button and the checkbox below it are usable only while the
        /// move checkbox is checked. The Unchecked handler reverses each of these.
        /// </summary>
        private void CheckBoxTsMove_Checked(object sender, RoutedEventArgs e)
        {
            ButtonMoveMoviePath.IsEnabled = true;
            TextBoxTsMoveDir.IsEnabled = true;
            CheckBoxTsMoveOther.IsEnabled = true;
        }
        private void CheckBoxTsMove_Unchecked(object sender, RoutedEventArgs e)
        {
            ButtonMoveMoviePath.IsEnabled = false;
            TextBoxTsMoveDir.IsEnabled = false;
            CheckBoxTsMoveOther.IsEnabled = false;
        }

        /// <summary>
        /// The temp move folder controls and the four file-type checkboxes follow the temp move
        /// checkbox in the same way.
        /// </summary>
        private void CheckBoxTempMove_Checked(object sender, RoutedEventArgs e)
        {
            ButtonMoveTempPath.IsEnabled = true;
            TextBoxTempMoveDir.IsEnabled = true;
            CheckBoxMoveLog.IsEnabled = true;
            CheckBoxMoveTemp.IsEnabled = true;
            CheckBoxMoveBak.IsEnabled = true;
            CheckBoxMoveKeyframe.IsEnabled = true;
        }
        private void CheckBoxTempMove_Unchecked(object sender, RoutedEventArgs e)
        {
            ButtonMoveTempPath.IsEnabled = false;
            TextBoxTempMoveDir.IsEnabled = false;
            CheckBoxMoveLog.IsEnabled = false;
            CheckBoxMoveTemp.IsEnabled = false;
            CheckBoxMoveBak.IsEnabled = false;
            CheckBoxMoveKeyframe.IsEnabled = false;
        }


        /// <summary>
        /// With the trash option checked, the temp move directory box is disabled. The browse
        /// button keeps whatever state the temp move checkbox gave it.
        /// </summary>
        private void CheckBoxUseTrashBox_Checked(object sender, RoutedEventArgs e)
        {
            TextBoxTempMoveDir.IsEnabled = false;
        }

        private void CheckBoxUseTrashBox_Unchecked(object sender, RoutedEventArgs e)
        {
            TextBoxTempMoveDir.IsEnabled = true;
        }

        #endregion

        #region TextBoxの入力設定処理

        private void TextBoxEndFrameSafeMargin_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Filters typed text only. e.Text is checked for a digit, and anything else is marked
            // handled, which drops it before it reaches the box. This box therefore takes no minus
            // sign.
            Regex regex = new Regex("[0-9]");
            e.Handled = !regex.IsMatch(e.Text);
        }

        private void TextBoxRctrlNum_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[0-9]");
            e.Handled = !regex.IsMatch(e.Text);
        }

        private void TextBoxLctrlNum_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[0-9]");
            e.Handled = !regex.IsMatch(e.Text);
        }

        private void TextBoxPageUpNum_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // The page and arrow step boxes share the signed filter, which accepts a minus sign
            // and toggles it at the front.
            TextBoxNumericInputProc(sender, e);
        }

        private void TextBoxPageDownNum_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            TextBoxNumericInputProc(sender, e);
        }
        private void TextBoxArrowKeyU_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            TextBoxNumericInputProc(sender, e);
        }

        private void TextBoxArrowKeyD_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            TextBoxNumericInputProc(sender, e);
        }

        private void TextBoxArrowKeyL_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            TextBoxNumericInputProc(sender, e);
        }

        private void TextBoxArrowKeyR_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            TextBoxNumericInputProc(sender, e);
        }


        private void TextBoxThumbBufferNum_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[0-9]");
            e.Handled = !regex.IsMatch(e.Text);
        }

        private void TextBoxRightButtonMagnification_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Only 1 to 9 pass, so a typed 0 is dropped and a multi-digit value such as 10 can't
            // be entered by typing.
            Regex regex = new Regex("[1-9]");
            e.Handled = !regex.IsMatch(e.Text);
        }

        //..queueフォームの数字はマイナスあり
        private void TextBoxFrameNum0_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            TextBoxNumericInputProc(sender, e);
        }
        private void TextBoxFrameNum1_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            TextBoxNumericInputProc(sender, e);
        }

        private void TextBoxFrameNum2_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            TextBoxNumericInputProc(sender, e);
        }

        private void TextBoxFrameNum3_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            TextBoxNumericInputProc(sender, e);
        }

        private void TextBoxFrameNum4_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            TextBoxNumericInputProc(sender, e);
        }

        private void TextBoxFrameNum5_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            TextBoxNumericInputProc(sender, e);
        }

        private void TextBoxFrameNum6_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            TextBoxNumericInputProc(sender, e);
        }

        private void TextBoxFrameNum7_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            TextBoxNumericInputProc(sender, e);
        }

        private void TextBoxFrameNum8_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            TextBoxNumericInputProc(sender, e);
        }

        private void TextBoxFrameNum9_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            TextBoxNumericInputProc(sender, e);
        }

        /// <summary>
        /// Signed input filter used by the frame, page and arrow boxes. A typed minus never inserts
        /// a character: it toggles the sign of the whole value and places the caret itself. Other
        /// input is blocked when the caret is past the length limit, when it sits in front of an
        /// existing minus, or when the text would contain anything other than digits, dots and
        /// minus signs.
        /// </summary>
        private void TextBoxNumericInputProc(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (!(sender is System.Windows.Controls.TextBox))
            {
                return;
            }
            System.Windows.Controls.TextBox tb = (System.Windows.Controls.TextBox)sender;
            Regex regex = new Regex(@"[^0-9.-]+");

            //現在のフレームを取得
            int nowFrame = Int32.TryParse(tb.Text, out nowFrame) ? nowFrame : 0;

            // nowFrame is the box's current value, or 0 when the box is empty or unparsable.
            // nowCaret is captured before any Text assignment below moves the caret.
            int nowCaret = tb.SelectionStart;
            //-が入力された時
            if (e.Text == "-")
            {
                //もし--、-0が着てたら　-を消して、0にしてフォーカス戻しておく
                if (tb.Text == "-" || tb.Text == "-0")
                {
                    tb.Text = "0";
                    tb.SelectionStart = 1;
                    e.Handled = true;
                    return;
                }
                //0もしくは0なら符号をつける
                if (nowFrame == 0)
                {
                    // An empty box, or one holding 0, becomes a lone "-" ready for digits. The
                    // TextChanged normalizer leaves a lone minus untouched.
                    tb.Text = "-";
                    tb.SelectionStart = 1;
                    e.Handled = true;
                    return;
                }
                //もし-が別の位置ならカット
                if (tb.Text.IndexOf("-") >= 0)
                {
                    // Toggle off: "-120" with the caret at 4 becomes "120" with the caret at 3,
                    // keeping it beside the same digit.
                    tb.Text = tb.Text.Replace("-", "");
                    if (nowCaret > 0)
                    {
                        tb.SelectionStart = nowCaret - 1;
                    }
                }
                //それ以外は先頭に-を入れる
                else
                {
                    // Toggle on: "120" with the caret at 3 becomes "-120" with the caret at 4.
                    tb.Text = "-" + tb.Text;
                    tb.SelectionStart = nowCaret + 1;
                }
                // The minus itself is always marked handled, since the text has already been
                // rewritten above.
                e.Handled = true;
                return;
            }

            //文字数チェック('-'を含んでいたらそれ込みで9文字まで)
            int maxSelection = 8;
            // The limit checks the caret position, not the text length. When digits are appended
            // at the end, typing stops once the caret passes position 8, or 9 when the text holds
            // a minus.
            if (tb.Text.IndexOf("-") >= 0)
            {
                maxSelection = 9;
            }
            if (nowCaret > maxSelection)
            {
                e.Handled = true;
                return;
            }

            //フレーム数値部分(マイナスなら1以下)に半角数値以外の入力の場合
            if (tb.Text.IndexOf("-") >= 0 && (tb.SelectionStart < 1))
            {
                // No digit may go in front of the minus. With the caret at 0 in a negative value,
                // the input is dropped and the error sound plays instead.
                SoundPlayErrorAsync();
                e.Handled = true;
                return;
            }
            string normalInput;
            //新規入力の場合
            if (nowFrame == 0)
            {
                // When the value is 0 or unparsable, only the typed text is checked; otherwise the
                // current text and the typed text are checked together.
                normalInput = e.Text;
            }
            //変更の場合
            else
            {
                normalInput = tb.Text + e.Text;
            }
            // Handled is true when any character other than a digit, dot or minus is found, and
            // WPF then drops the input. Text that passes here, such as a dot, is reparsed by the
            // TextChanged normalizer, which turns anything that isn't an integer into 0.
            e.Handled = regex.IsMatch(normalInput);
        }


        /// <summary>
        /// Normalizer run from TextChanged for the signed boxes and the thumbnail size boxes. It
        /// rewrites the text as the canonical form of its integer value and keeps the caret at the
        /// same distance from the end. A lone minus is left alone so a sign can be typed before
        /// digits, and negative values are drawn in red.
        /// </summary>
        private void TextBoxNumericInputTextChangeProc(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.TextBox))
            {
                return;
            }
            System.Windows.Controls.TextBox tb = (System.Windows.Controls.TextBox)sender;

            //数字に変換して文字数を取得する
            //うまく変換できない時は0
            int nowFrame = Int32.TryParse(tb.Text, out nowFrame) ? nowFrame : 0;

            // selectLeftSide counts the characters to the right of the caret. Example: "007" with
            // the caret at 3 gives 0; the text becomes "7" and the caret goes to 1 - 0 = 1, still
            // at the end.
            int selectPos = tb.SelectionStart;
            int strLenOld = tb.Text.Length;
            int selectLeftSide = strLenOld - selectPos;

            if (tb.Text != "-")
            {
                // An empty box becomes "0", and so does unparsable text such as "12.".
                string convedStr = nowFrame.ToString();
                int strLenNew = convedStr.Length;
                tb.Text = convedStr;
                if (strLenOld != strLenNew)
                {
                    if (strLenNew > selectLeftSide)
                    {
                        tb.SelectionStart = strLenNew - selectLeftSide;
                    }
                }

                // For a negative value, the caret is moved after the sign if it ended up in front
                // of it.
                if (nowFrame < 0 && tb.SelectionStart < 1)
                {
                    tb.SelectionStart = 1;
                }

            }

            // The color is chosen from the final text: any minus makes it red, and otherwise the
            // window's own foreground is restored.
            if (tb.Text.IndexOf("-") < 0)
            {
                tb.Foreground = this.Foreground;
            }
            else
            {
                tb.Foreground = System.Windows.Media.Brushes.Red;

            }

        }
        #endregion

        #region 色設定用処理
        /// <summary>
        /// Opens the WinForms color dialog preset to the button's current color, which
        /// ColorTranslator.FromHtml parses from Content, and fills the custom slots from a fixed
        /// list. On OK the choice is written back as a #FFRRGGBB string and the button text is
        /// recolored; on cancel nothing changes.
        /// </summary>
        private void ButtonColorPickerFont(System.Windows.Controls.Button btn)
        {
            ColorDialog cd = new ColorDialog();

            // デフォルトの色を設定する
            cd.Color = System.Drawing.ColorTranslator.FromHtml((string)btn.Content);

            // ユーザー独自の色の作成を許可する
            cd.AllowFullOpen = true;

            // 純色だけではなくより細かい色も選択できるようにする場合は以下を行います
            cd.SolidColorOnly = false;

            // ユーザー独自に作った色を[ユーザー設定]に反映させておく
            cd.CustomColors = new int[] { 9414112, 11519456, 7308768, 16738740, 6970061, 16716947, 8564596, 0, 4286945, 255, 4915330, 16738740, 6970061, 16716947, 25600, 16777215 };
            if (cd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Alpha is always written as FF. For example, R 255, G 128, B 0 becomes
                // "#FFFF8000".
                btn.Content = String.Format("#FF{0:X2}{1:X2}{2:X2}", cd.Color.R, cd.Color.G, cd.Color.B);
                System.Windows.Media.BrushConverter bc = new System.Windows.Media.BrushConverter();
                btn.Foreground = (System.Windows.Media.Brush)bc.ConvertFromString((string)btn.Content);
            }
        }

        /// <summary>
        /// Background twin of the font picker: same preset, format and cancel behavior, but it
        /// repaints the button face and leaves the text brush alone.
        /// </summary>
        private void ButtonColorPickerBG(System.Windows.Controls.Button btn)
        {
            ColorDialog cd = new ColorDialog();

            // デフォルトの色を設定する
            cd.Color = System.Drawing.ColorTranslator.FromHtml((string)btn.Content);

            // ユーザー独自の色の作成を許可する
            cd.AllowFullOpen = true;

            // 純色だけではなくより細かい色も選択できるようにする場合は以下を行います
            cd.SolidColorOnly = false;

            // ユーザー独自に作った色を[ユーザー設定]に反映させておく
            cd.CustomColors = new int[] { 14722447, 14730671, 14714223, 11823615, 13458026, 9639167, 7647106, 0, 14772545, 16711680, 8519755, 11823615, 13458026, 9639167, 25600, 16777215 };
            if (cd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                btn.Content = String.Format("#FF{0:X2}{1:X2}{2:X2}", cd.Color.R, cd.Color.G, cd.Color.B);

                System.Windows.Media.BrushConverter bc = new System.Windows.Media.BrushConverter();
                btn.Background = (System.Windows.Media.Brush)bc.ConvertFromString((string)btn.Content);

            }
        }


        /// <summary>
        /// Each color button's click passes the button itself, so its Content serves as both the
        /// initial value and the result.
        /// </summary>
        private void ButtonFontColorSelectTrimF_Click(object sender, RoutedEventArgs e)
        {
            ButtonColorPickerFont(ButtonFontColorSelectTrimF);
        }

        private void ButtonFontColorSelectTrimS_Click(object sender, RoutedEventArgs e)
        {
            ButtonColorPickerFont(ButtonFontColorSelectTrimS);
        }

        private void ButtonFontColorSelectTrimE_Click(object sender, RoutedEventArgs e)
        {
            ButtonColorPickerFont(ButtonFontColorSelectTrimE);
        }

        private void ButtonFontColorEndTrimF_Click(object sender, RoutedEventArgs e)
        {
            ButtonColorPickerFont(ButtonFontColorEndTrimF);
        }

        private void ButtonFontColorEndTrimS_Click(object sender, RoutedEventArgs e)
        {
            ButtonColorPickerFont(ButtonFontColorEndTrimS);
        }

        private void ButtonFontColorEndTrimE_Click(object sender, RoutedEventArgs e)
        {
            ButtonColorPickerFont(ButtonFontColorEndTrimE);
        }

        private void ButtonFontColorOtherTrim_Click(object sender, RoutedEventArgs e)
        {
            ButtonColorPickerFont(ButtonFontColorOtherTrim);
        }
        /// <summary>
        /// Background buttons route to the background picker in the same way.
        /// </summary>
        private void ButtonBgColorSelectTrimF_Click(object sender, RoutedEventArgs e)
        {
            ButtonColorPickerBG(ButtonBgColorSelectTrimF);
        }

        private void ButtonBgColorSelectTrimS_Click(object sender, RoutedEventArgs e)
        {
            ButtonColorPickerBG(ButtonBgColorSelectTrimS);
        }

        private void ButtonBgColorSelectTrimE_Click(object sender, RoutedEventArgs e)
        {
            ButtonColorPickerBG(ButtonBgColorSelectTrimE);
        }

        private void ButtonBgColorEndTrimF_Click(object sender, RoutedEventArgs e)
        {
            ButtonColorPickerBG(ButtonBgColorEndTrimF);
        }

        private void ButtonBgColorEndTrimS_Click(object sender, RoutedEventArgs e)
        {
            ButtonColorPickerBG(ButtonBgColorEndTrimS);
        }

        private void ButtonBgColorEndTrimE_Click(object sender, RoutedEventArgs e)
        {
            ButtonColorPickerBG(ButtonBgColorEndTrimE);
        }

        private void ButtonBgColorOtherTrim_Click(object sender, RoutedEventArgs e)
        {
            ButtonColorPickerBG(ButtonBgColorOtherTrim);
        }
        #endregion

        #region フレームと時間コードの変換処理
        //フレーム数を文字列に変換　"hh:mm:ss.fff"
        private string GetFrameToTimeSpan(int frameNum)
        {

            //ドロップは含んでないので、参考値
            double sec = (double)frameNum * 1001 / 30000;
            // Frames are converted at 30000/1001 frames per second, so seconds = frames × 1001 /
            // 30000, and milliseconds are that time in ms modulo 1000. Example: 30000 frames gives
            // 1001 s and 0 ms, shown as 00:16:41.000; 1 frame gives 0 s and 33 ms, shown as
            // 00:00:00.033.
            double ms = (double)frameNum * 1000 * 1001 / 30000 % 1000;
            // The TimeSpan is built from whole seconds plus milliseconds, both truncated. The
            // format prints only hours, minutes, seconds and milliseconds, so a day component
            // would not appear.
            TimeSpan t = new TimeSpan(0, 0, 0, (int)sec, (int)ms); //hh:mm:ss.mssss
            return t.ToString(@"hh\:mm\:ss\.fff");

        }

        //フレーム数をテキストボックスに表示
        private void TextBoxFrameNum0_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Skipped while UpdateGUISetting is loading, since it sets the label itself. Otherwise
            // the text is normalized first and then read again, so the label matches what the box
            // now shows.
            if (IsNowInitialize)
            {
                return;
            }
            TextBoxNumericInputTextChangeProc(sender, e);

            //変換したフレームを取得
            int nowFrame = Int32.TryParse(TextBoxFrameNum0.Text, out nowFrame) ? nowFrame : 0;
            TextBlockTimeNum0.Text = GetFrameToTimeSpan(Math.Abs(nowFrame));
        }
        /// <summary>
        /// The same sequence repeats for boxes 1 to 9, each with its own time label.
        /// </summary>
        private void TextBoxFrameNum1_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (IsNowInitialize)
            {
                return;
            }
            TextBoxNumericInputTextChangeProc(sender, e);

            //変換したフレームを取得
            int nowFrame = Int32.TryParse(TextBoxFrameNum1.Text, out nowFrame) ? nowFrame : 0;
            TextBlockTimeNum1.Text = GetFrameToTimeSpan(Math.Abs(nowFrame));
        }
        private void TextBoxFrameNum2_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (IsNowInitialize)
            {
                return;
            }
            TextBoxNumericInputTextChangeProc(sender, e);

            //変換したフレームを取得
            int nowFrame = Int32.TryParse(TextBoxFrameNum2.Text, out nowFrame) ? nowFrame : 0;
            TextBlockTimeNum2.Text = GetFrameToTimeSpan(Math.Abs(nowFrame));
        }
        private void TextBoxFrameNum3_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (IsNowInitialize)
            {
                return;
            }
            TextBoxNumericInputTextChangeProc(sender, e);

            //変換したフレームを取得
            int nowFrame = Int32.TryParse(TextBoxFrameNum3.Text, out nowFrame) ? nowFrame : 0;
            TextBlockTimeNum3.Text = GetFrameToTimeSpan(Math.Abs(nowFrame));
        }
        private void TextBoxFrameNum4_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (IsNowInitialize)
            {
                return;
            }
            TextBoxNumericInputTextChangeProc(sender, e);

            //変換したフレームを取得
            int nowFrame = Int32.TryParse(TextBoxFrameNum4.Text, out nowFrame) ? nowFrame : 0;
            TextBlockTimeNum4.Text = GetFrameToTimeSpan(Math.Abs(nowFrame));
        }
        private void TextBoxFrameNum5_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (IsNowInitialize)
            {
                return;
            }
            TextBoxNumericInputTextChangeProc(sender, e);

            //変換したフレームを取得
            int nowFrame = Int32.TryParse(TextBoxFrameNum5.Text, out nowFrame) ? nowFrame : 0;
            TextBlockTimeNum5.Text = GetFrameToTimeSpan(Math.Abs(nowFrame));
        }
        private void TextBoxFrameNum6_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (IsNowInitialize)
            {
                return;
            }
            TextBoxNumericInputTextChangeProc(sender, e);

            //変換したフレームを取得
            int nowFrame = Int32.TryParse(TextBoxFrameNum6.Text, out nowFrame) ? nowFrame : 0;
            TextBlockTimeNum6.Text = GetFrameToTimeSpan(Math.Abs(nowFrame));
        }
        private void TextBoxFrameNum7_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (IsNowInitialize)
            {
                return;
            }
            TextBoxNumericInputTextChangeProc(sender, e);

            //変換したフレームを取得
            int nowFrame = Int32.TryParse(TextBoxFrameNum7.Text, out nowFrame) ? nowFrame : 0;
            TextBlockTimeNum7.Text = GetFrameToTimeSpan(Math.Abs(nowFrame));
        }
        private void TextBoxFrameNum8_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (IsNowInitialize)
            {
                return;
            }
            TextBoxNumericInputTextChangeProc(sender, e);

            //変換したフレームを取得
            int nowFrame = Int32.TryParse(TextBoxFrameNum8.Text, out nowFrame) ? nowFrame : 0;
            TextBlockTimeNum8.Text = GetFrameToTimeSpan(Math.Abs(nowFrame));
        }
        private void TextBoxFrameNum9_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (IsNowInitialize)
            {
                return;
            }
            TextBoxNumericInputTextChangeProc(sender, e);

            //変換したフレームを取得
            int nowFrame = Int32.TryParse(TextBoxFrameNum9.Text, out nowFrame) ? nowFrame : 0;
            TextBlockTimeNum9.Text = GetFrameToTimeSpan(Math.Abs(nowFrame));
        }

        #endregion

        #region IntBox増減設定
        /// <summary>
        /// The page and arrow step boxes only normalize; they have no derived label.
        /// </summary>
        private void TextBoxPageUpNum_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (IsNowInitialize)
            {
                return;
            }
            TextBoxNumericInputTextChangeProc(sender, e);
        }

        private void TextBoxPageDownNum_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (IsNowInitialize)
            {
                return;
            }
            TextBoxNumericInputTextChangeProc(sender, e);
        }


        private void TextBoxArrowKeyU_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (IsNowInitialize)
            {
                return;
            }
            TextBoxNumericInputTextChangeProc(sender, e);
        }

        private void TextBoxArrowKeyD_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (IsNowInitialize)
            {
                return;
            }
            TextBoxNumericInputTextChangeProc(sender, e);
        }

        private void TextBoxArrowKeyL_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (IsNowInitialize)
            {
                return;
            }
            TextBoxNumericInputTextChangeProc(sender, e);
        }

        private void TextBoxArrowKeyR_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (IsNowInitialize)
            {
                return;
            }
            TextBoxNumericInputTextChangeProc(sender, e);
        }
        #endregion
        #region サムネイルサイズ設定処理


        /// <summary>
        /// The thumbnail size boxes accept digits only, so the shared filter's sign handling isn't
        /// used, but their TextChanged handlers still run the shared normalizer.
        /// </summary>
        private void TextBoxThumbWidth_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[0-9]");
            e.Handled = !regex.IsMatch(e.Text);
        }

        private void TextBoxThumbWidth_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Returns during loading and while the other box is being written by the ratio lock.
            // Without the second check, width 100 would set height 56, which would set width back
            // to 99 (56 × 16 / 9, truncated) and overwrite what the user typed.
            if (IsNowInitialize || IsThumbSizeCalcNow)
            {
                return;
            }

            TextBoxNumericInputTextChangeProc(sender, e);

            if (ThumbSizeLink.IsChecked == true)
            {
                int wInt;
                wInt = Int32.TryParse(TextBoxThumbWidth.Text, out wInt) ? wInt : 0;

                // A zero or empty width leaves the height untouched. Integer division truncates:
                // 100 gives 56 and 640 gives 360.
                if (wInt > 0)
                {
                    IsThumbSizeCalcNow = true;
                    TextBoxThumbHeight.Text = ((int)(wInt * 9 / 16)).ToString();
                    IsThumbSizeCalcNow = false;
                }


            }
        }

        private void TextBoxThumbHeight_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[0-9]");
            e.Handled = !regex.IsMatch(e.Text);
        }

        private void TextBoxThumbHeight_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (IsNowInitialize || IsThumbSizeCalcNow)
            {
                return;
            }

            TextBoxNumericInputTextChangeProc(sender, e);

            if (ThumbSizeLink.IsChecked == true)
            {
                int wInt;
                wInt = Int32.TryParse(TextBoxThumbHeight.Text, out wInt) ? wInt : 0;

                if (wInt > 0)
                {
                    IsThumbSizeCalcNow = true;
                    // Height to width uses 16 / 9 with truncation: 100 gives 177 and 360 gives
                    // 640.
                    TextBoxThumbWidth.Text = ((int)(wInt * 16 / 9)).ToString();
                    IsThumbSizeCalcNow = false;
                }

            }

        }


        /// <summary>
        /// Turning the lock on derives the height from the current width, so 320 gives 180, and the
        /// width is kept. The guard skips this while UpdateGUISetting sets the checkbox from the
        /// saved settings.
        /// </summary>
        private void ThumbSizeLink_Checked(object sender, RoutedEventArgs e)
        {
            if (IsNowInitialize || IsThumbSizeCalcNow)
            {
                return;
            }
            int wInt;
            wInt = Int32.TryParse(TextBoxThumbWidth.Text, out wInt) ? wInt : 0;

            if (wInt > 0)
            {
                IsThumbSizeCalcNow = true;
                TextBoxThumbHeight.Text = ((int)(wInt * 9 / 16)).ToString();
                IsThumbSizeCalcNow = false;
            }

        }
        #endregion


    }
}
