
/*
 * Holds the viewer's user settings as plain auto-properties and provides two whole-object
 * operations over them. DeepCopy writes every property of this instance into another existing
 * instance, and Equals compares that same set of properties one by one, so a copy taken earlier
 * can be compared with the live settings to see whether anything changed. The class keeps no other
 * state and validates nothing: key codes, colors, sizes, paths and selector values are stored
 * exactly as given. Any property added later must also be added to both DeepCopy and Equals, or
 * copies will drop it and edits to it will go unnoticed by Equals.
 */
namespace TrimViewer {
    /// <summary>
    /// その他画面 クラス定義
    /// </summary>
    public class OptionInfo {

        /// <summary>
        /// 一時フォルダを使用する（ファイルの削除を無効）
        /// </summary>
        public bool UseTempFileFlag { get; set; }

        /// <summary>
        /// TSアクセステスト
        /// </summary>
        public bool TSAccessTest { get; set; }


        /// <summary>
        /// メッセージ表示で「エラー」が表示される場合、エラーダイアログを表示させる機能を追加
        /// 　false : しない
        ///  true  : する
        /// </summary>
        public bool ErrDialogDispFlag { get; set; }

        #region 各種移動フォルダ

        /// <summary>
        /// TSファイルの移動
        /// </summary>
        public bool IsTsMoveFlag {get; set;}

        /// <summary>
        /// TS移動先フォルダ
        /// </summary>
        public string TsMoveDir { get; set; }


        /// <summary>
        /// 非対象（その他）ファイルの移動
        /// </summary>
        public bool IsMoveOther { get; set; }



        /// <summary>
        /// 一時フォルダのファイルの移動
        /// </summary>
        public bool IsTempMoveFlag { get; set; }

        /// <summary>
        /// 一時フォルダの移動先フォルダ
        /// </summary>
        public string TempMoveDir { get; set; }


        /// <summary>
        /// 一時フォルダのログの移動
        /// </summary>
        public bool IsTempLog {  get; set; }

        /// <summary>
        /// 一時フォルダのファイルの移動
        /// </summary>
        public bool IsTempFile { get; set; }

        /// <summary>
        /// 一時フォルダのバックアップファイルの移動
        /// </summary>
        public bool IsTempBak { get; set; }

        /// <summary>
        /// 一時フォルダのキーフレームファイルの移動
        /// </summary>
        public bool IsTempKeyframe { get; set; }


        #endregion


        /// <summary>
        /// エンド～トリムポイントの安全マージン
        /// </summary>
        public int EndFrameSafeMargin { get; set; }


        #region キーバインド

        /// <summary>
        /// 右CTRL
        /// </summary>
        public int RctrlNum { get; set; }

        /// <summary>
        /// 左CTRL
        /// </summary>
        public int LctrlNum { get; set; }


        /// <summary>
        /// Page Up
        /// </summary>
        public int PageUpNum { get; set; }

        /// <summary>
        /// Page Down
        /// </summary>
        public int PageDownNum { get; set; }


        /// <summary>
        /// 上矢印
        /// </summary>
        public int ArrowKeyU { get; set; }

        /// <summary>
        /// 下矢印
        /// </summary>
        public int ArrowKeyD { get; set; }

        /// <summary>
        /// 左矢印
        /// </summary>
        public int ArrowKeyL { get; set; }

        /// <summary>
        /// 右矢印
        /// </summary>
        public int ArrowKeyR { get; set; }


        #endregion


        /// <summary>
        /// サムネイル取得バッファ分のサムネイル数（左右のサムネイル数）
        /// </summary>
        public uint ThumbBufferNum { get; set; }


        /// <summary>
        /// スナップショットの保存先
        /// </summary>
        public string ImageSavePath { get; set; }


        #region マウスのオプション設定

        /// <summary>
        /// マウス右ボタンのマグニフィケーション調整値
        /// </summary>
        public int MouseRightButtonMagnification { get;set; }


        /// <summary>
        /// マウスホイール増分時増分動作の操作反転
        /// </summary>
        public bool IsRightButtonInc {  get; set; }



        #endregion



        #region ロックフレームの保存


        /// <summary>
        /// Ten numbered lock flags, 0 through 9, kept as separate properties rather than an array,
        /// so each one is copied and compared by its own line in DeepCopy and Equals; adding an
        /// eleventh slot means a new property plus a line in each of those methods.
        /// </summary>
        public bool LockNum0 { get; set; }
        public bool LockNum1 { get; set; }
        public bool LockNum2 { get; set; }
        public bool LockNum3 { get; set; }
        public bool LockNum4 { get; set; }
        public bool LockNum5 { get; set; }
        public bool LockNum6 { get; set; }
        public bool LockNum7 { get; set; }
        public bool LockNum8 { get; set; }
        public bool LockNum9 { get; set; }


        /// <summary>
        /// Ten numbered frame values, one per digit like the lock flags; they are plain ints with
        /// no range check, so any value, including a negative one, is stored, copied and compared
        /// as is.
        /// </summary>
        public int FrameNum0 { get; set; }
        public int FrameNum1 { get; set; }
        public int FrameNum2 { get; set; }
        public int FrameNum3 { get; set; }
        public int FrameNum4 { get; set; }
        public int FrameNum5 { get; set; }
        public int FrameNum6 { get; set; }
        public int FrameNum7 { get; set; }
        public int FrameNum8 { get; set; }
        public int FrameNum9 { get; set; }


        /// <summary>
        /// Ten numbered comment strings; Equals compares them by exact text, so null and an empty
        /// string count as different, as do two comments that differ only in case or trailing
        /// spaces.
        /// </summary>
        public string CommentNum0 { get; set; }
        public string CommentNum1 { get; set; }
        public string CommentNum2 { get; set; }
        public string CommentNum3 { get; set; }
        public string CommentNum4 { get; set; }
        public string CommentNum5 { get; set; }
        public string CommentNum6 { get; set; }
        public string CommentNum7 { get; set; }
        public string CommentNum8 { get; set; }
        public string CommentNum9 { get; set; }
        #endregion



        #region フォントカラー


        /// <summary>
        /// Font color settings are kept as strings and never parsed here, so Equals sees two
        /// different spellings of the same color as a change, and an unparsable value is stored
        /// without complaint.
        /// </summary>
        public string FontColorSelectTrimF { get; set; }
        public string FontColorSelectTrimS { get; set; }
        public string FontColorSelectTrimE { get; set; }

        public string FontColorEndTrimF { get; set; }
        public string FontColorEndTrimS { get; set; }
        public string FontColorEndTrimE { get; set; }

        public string FontColorOtherTrim { get; set; }


        /// <summary>
        /// Background color strings follow the same F, S, E and Other naming as the font colors
        /// above and are copied and compared the same way, by exact string value.
        /// </summary>
        public string BgColorSelectTrimF { get; set; }
        public string BgColorSelectTrimS { get; set; }
        public string BgColorSelectTrimE { get; set; }

        public string BgColorEndTrimF { get; set; }
        public string BgColorEndTrimS { get; set; }
        public string BgColorEndTrimE { get; set; }

        public string BgColorOtherTrim { get; set; }

        #endregion


        /// <summary>
        /// Ctrlキーのシフト制御反転
        /// </summary>
        public bool IsCtrlReverse { get; set; }

        /// <summary>
        /// メッセージボックス自動クローズ
        /// </summary>
        public bool IsCloseMessageBoxSkip { get; set; }


        /// <summary>
        /// キーフレーム間のトリム区間を見やすく
        /// </summary>
        public bool IsKeyframeRaange { get; set; }


        /// <summary>
        /// カット場面の時、音を鳴らす
        /// </summary>
        public bool IsBeep { get; set; }


        /// <summary>
        /// 一時フォルダ移動機能
        /// 　　0：可変フォルダ
        ///     1,2：指定フォルダ
        /// </summary>
        public int TempMoveSelect { get; set; }




        /// <summary>
        /// ゴミ箱を使用するか
        /// </summary>
        public bool IsUseTrashBox { get; set; }




        /// <summary>
        /// サムネイルの幅サイズ
        /// </summary>
        public int ThumbWidth { get; set; }

        /// <summary>
        /// サムネイルの高さサイズ
        /// </summary>
        public int ThumbHeight { get; set; }


        /// <summary>
        /// サムネイルのサイズを自動計算
        /// </summary>
        public bool IsThumbSizeCalc { get; set; }


       

        /// <summary>
        /// キーを離した際と再生・停止後に画面の再描写を行う
        /// </summary>
        public bool IsLeftKeyUpReDraw { get; set; }




        /// <summary>
        /// Optionクラスの内部の値を、指定のOptionクラスにコピーします。
        /// </summary>
        /// <param name="op"></param>
        public void DeepCopy(OptionInfo op)
        {

            // A null target is ignored silently: nothing is copied and no exception is thrown, so
            // the caller gets no sign that the copy did not happen.
            if (op == null)
            {
                return;
            }

            // The copy runs from this instance into op, so the argument is the destination; each
            // of op's existing values is overwritten property by property, and this instance is
            // never modified.
            op.UseTempFileFlag      = this.UseTempFileFlag;     
            op.TSAccessTest         = this.TSAccessTest;    
            op.ErrDialogDispFlag    = this.ErrDialogDispFlag;
            
            op.IsTsMoveFlag         = this.IsTsMoveFlag;    
            // String properties are assigned by reference; .NET strings are immutable, so a later
            // change to either instance replaces only its own reference and never alters the
            // other.
            op.TsMoveDir            = this.TsMoveDir;   
            op.IsMoveOther          = this.IsMoveOther;   
            op.IsTempMoveFlag       = this.IsTempMoveFlag;
            op.TempMoveDir          = this.TempMoveDir;
            op.IsTempLog            = this.IsTempLog;
            op.IsTempFile           = this.IsTempFile;
            op.IsTempBak            = this.IsTempBak;
            op.IsTempKeyframe       = this.IsTempKeyframe;


            // Key codes are copied as raw ints with no check that they name real keys, so whatever
            // the source holds, including zero or a duplicate code, reaches the target unchanged.
            op.EndFrameSafeMargin = this.EndFrameSafeMargin;
            op.RctrlNum = this.RctrlNum;
            op.LctrlNum = this.LctrlNum;
            op.PageUpNum = this.PageUpNum;
            op.PageDownNum = this.PageDownNum;
            op.ArrowKeyU = this.ArrowKeyU;
            op.ArrowKeyD = this.ArrowKeyD;
            op.ArrowKeyL = this.ArrowKeyL;
            op.ArrowKeyR = this.ArrowKeyR;

            // ThumbBufferNum is a uint on both sides, so the value cannot be negative and the
            // assignment needs no conversion.
            op.ThumbBufferNum   = this.ThumbBufferNum;
            op.ImageSavePath = this.ImageSavePath;

            op.MouseRightButtonMagnification = this.MouseRightButtonMagnification;
            op.IsRightButtonInc = this.IsRightButtonInc;


            // Lock, frame and comment slots are copied digit by digit; after these three groups,
            // slot n of the target holds exactly the source's LockNumn, FrameNumn and CommentNumn.
            op.LockNum0 = this.LockNum0;
            op.LockNum1 = this.LockNum1;
            op.LockNum2 = this.LockNum2;
            op.LockNum3 = this.LockNum3;
            op.LockNum4 = this.LockNum4;
            op.LockNum5 = this.LockNum5;
            op.LockNum6 = this.LockNum6;
            op.LockNum7 = this.LockNum7;
            op.LockNum8 = this.LockNum8;
            op.LockNum9 = this.LockNum9;

            op.FrameNum0 = this.FrameNum0;
            op.FrameNum1 = this.FrameNum1;
            op.FrameNum2 = this.FrameNum2;
            op.FrameNum3 = this.FrameNum3;
            op.FrameNum4 = this.FrameNum4;
            op.FrameNum5 = this.FrameNum5;
            op.FrameNum6 = this.FrameNum6;
            op.FrameNum7 = this.FrameNum7;
            op.FrameNum8 = this.FrameNum8;
            op.FrameNum9 = this.FrameNum9;

            op.CommentNum0 = this.CommentNum0;
            op.CommentNum1 = this.CommentNum1;
            op.CommentNum2 = this.CommentNum2;
            op.CommentNum3 = this.CommentNum3;
            op.CommentNum4 = this.CommentNum4;
            op.CommentNum5 = this.CommentNum5;
            op.CommentNum6 = this.CommentNum6;
            op.CommentNum7 = this.CommentNum7;
            op.CommentNum8 = this.CommentNum8;
            op.CommentNum9 = this.CommentNum9;

            // Font and background colors are copied as their raw strings, including null, so the
            // target sees exactly the same text that Equals later compares.
            op.FontColorSelectTrimF = this.FontColorSelectTrimF;
            op.FontColorSelectTrimS = this.FontColorSelectTrimS;
            op.FontColorSelectTrimE = this.FontColorSelectTrimE;

            op.FontColorEndTrimF = this.FontColorEndTrimF;
            op.FontColorEndTrimS = this.FontColorEndTrimS;
            op.FontColorEndTrimE = this.FontColorEndTrimE;

            op.FontColorOtherTrim = this.FontColorOtherTrim;


            op.BgColorSelectTrimF = this.BgColorSelectTrimF;
            op.BgColorSelectTrimS = this.BgColorSelectTrimS;
            op.BgColorSelectTrimE = this.BgColorSelectTrimE;

            op.BgColorEndTrimF = this.BgColorEndTrimF;
            op.BgColorEndTrimS = this.BgColorEndTrimS;
            op.BgColorEndTrimE = this.BgColorEndTrimE;

            op.BgColorOtherTrim = this.BgColorOtherTrim;


            op.IsCtrlReverse = this.IsCtrlReverse;

            op.IsCloseMessageBoxSkip = this.IsCloseMessageBoxSkip;
            op.IsKeyframeRaange = this.IsKeyframeRaange;
            op.IsBeep = this.IsBeep;
            // TempMoveSelect is copied as any int, without checking it against the values listed
            // on the property.
            op.TempMoveSelect = this.TempMoveSelect;

            op.IsUseTrashBox = this.IsUseTrashBox;

            // Both thumbnail sizes are copied whatever IsThumbSizeCalc holds, so the target keeps
            // the stored width and height even when automatic sizing is switched on.
            op.IsThumbSizeCalc  = this.IsThumbSizeCalc;
            op.ThumbHeight  = this.ThumbHeight;
            op.ThumbWidth   = this.ThumbWidth;

            // Last property assigned; together with the lines above this covers every property the
            // class declares, which is what lets Equals report true right after a copy.
            op.IsLeftKeyUpReDraw    = this.IsLeftKeyUpReDraw;
        }




        /// <summary>
        /// Value equality over the same properties DeepCopy writes; for example after
        /// a.DeepCopy(b), a.Equals(b) is true because every int, bool and uint matches and every
        /// string holds the same reference.
        /// </summary>
        public override bool Equals(object obj)
        {
            OptionInfo op;

            // The as cast yields null both for a null argument and for an object of another type,
            // so both return false below instead of throwing; an instance of a subclass passes the
            // cast and is compared on these properties alone.
            op = obj as OptionInfo;


            if (op == null)
            {
                return false;
            }

            // Checks stop at the first differing property; the order of the lines changes only how
            // many comparisons run, never the result.
            if (this.UseTempFileFlag    != op.UseTempFileFlag)    { return false; }
            if (this.TSAccessTest       != op.TSAccessTest)       { return false; }
            if (this.ErrDialogDispFlag  != op.ErrDialogDispFlag) { return false; }


            if (this.IsTsMoveFlag       != op.IsTsMoveFlag)  { return false; }
            // String != compares contents ordinally and case-sensitively: two nulls are equal, but
            // null against an empty string, or a path differing only in letter case, counts as a
            // difference.
            if (this.TsMoveDir          != op.TsMoveDir)     { return false; }
            if (this.IsMoveOther        != op.IsMoveOther)   { return false; }
            if (this.IsTempMoveFlag     != op.IsTempMoveFlag){ return false; }
            if (this.TempMoveDir        != op.TempMoveDir)   { return false; }
            if (this.IsTempLog          != op.IsTempLog)     { return false; }
            if (this.IsTempFile         != op.IsTempFile)    { return false; }
            if (this.IsTempBak          != op.IsTempBak)     { return false; }
            if (this.IsTempKeyframe     != op.IsTempKeyframe){ return false; }

            // The margin and key codes are compared as plain ints, so two settings that bind the
            // same key under different stored numbers are still treated as different.
            if (this.EndFrameSafeMargin != op.EndFrameSafeMargin) { return false; }
            if (this.RctrlNum   != op.RctrlNum)     { return false; }
            if (this.LctrlNum   != op.LctrlNum)     { return false; }
            if (this.PageUpNum  != op.PageUpNum)    { return false; }
            if (this.PageDownNum    != op.PageDownNum)  { return false; }
            if (this.ArrowKeyU  != op.ArrowKeyU)    { return false; }
            if (this.ArrowKeyD  != op.ArrowKeyD)    { return false; }
            if (this.ArrowKeyL  != op.ArrowKeyL)    { return false; }
            if (this.ArrowKeyR  != op.ArrowKeyR)    { return false; }

            // ThumbBufferNum is compared as a uint, so values such as 0 and 5 differ exactly as
            // stored; ImageSavePath uses the same exact string comparison as the other paths.
            if (this.ThumbBufferNum != op.ThumbBufferNum) { return false; }
            if (this.ImageSavePath  != op.ImageSavePath) { return false; }

            if (this.MouseRightButtonMagnification  != op.MouseRightButtonMagnification) { return false; }
            if (this.IsRightButtonInc != op.IsRightButtonInc) { return false; }

            // Lock, frame and comment slots are compared digit by digit, so two settings that hold
            // the same values in different slots, for example slot 1 and slot 2 swapped, are
            // unequal.
            if (this.LockNum0 != op.LockNum0) { return false; }
            if (this.LockNum1 != op.LockNum1) { return false; }
            if (this.LockNum2 != op.LockNum2) { return false; }
            if (this.LockNum3 != op.LockNum3) { return false; }
            if (this.LockNum4 != op.LockNum4) { return false; }
            if (this.LockNum5 != op.LockNum5) { return false; }
            if (this.LockNum6 != op.LockNum6) { return false; }
            if (this.LockNum7 != op.LockNum7) { return false; }
            if (this.LockNum8 != op.LockNum8) { return false; }
            if (this.LockNum9 != op.LockNum9) { return false; }

            if (this.FrameNum0 != op.FrameNum0) { return false; }
            if (this.FrameNum1 != op.FrameNum1) { return false; }
            if (this.FrameNum2 != op.FrameNum2) { return false; }
            if (this.FrameNum3 != op.FrameNum3) { return false; }
            if (this.FrameNum4 != op.FrameNum4) { return false; }
            if (this.FrameNum5 != op.FrameNum5) { return false; }
            if (this.FrameNum6 != op.FrameNum6) { return false; }
            if (this.FrameNum7 != op.FrameNum7) { return false; }
            if (this.FrameNum8 != op.FrameNum8) { return false; }
            if (this.FrameNum9 != op.FrameNum9) { return false; }

            if (this.CommentNum0 != op.CommentNum0) { return false; }
            if (this.CommentNum1 != op.CommentNum1) { return false; }
            if (this.CommentNum2 != op.CommentNum2) { return false; }
            if (this.CommentNum3 != op.CommentNum3) { return false; }
            if (this.CommentNum4 != op.CommentNum4) { return false; }
            if (this.CommentNum5 != op.CommentNum5) { return false; }
            if (this.CommentNum6 != op.CommentNum6) { return false; }
            if (this.CommentNum7 != op.CommentNum7) { return false; }
            if (this.CommentNum8 != op.CommentNum8) { return false; }
            if (this.CommentNum9 != op.CommentNum9) { return false; }


            // Colors are matched as exact strings, so an equivalent color written with different
            // letter case or format still counts as a change.
            if (this.FontColorSelectTrimF   != op.FontColorSelectTrimF) { return false; }
            if (this.FontColorSelectTrimS   != op.FontColorSelectTrimS) { return false; }
            if (this.FontColorSelectTrimE   != op.FontColorSelectTrimE) { return false; }

            if (this.FontColorEndTrimF      != op.FontColorEndTrimF) { return false; }
            if (this.FontColorEndTrimS      != op.FontColorEndTrimS) { return false; }
            if (this.FontColorEndTrimE      != op.FontColorEndTrimE) { return false; }

            if (this.FontColorOtherTrim     != op.FontColorOtherTrim) { return false; }


            if (this.BgColorSelectTrimF != op.BgColorSelectTrimF) { return false; }
            if (this.BgColorSelectTrimS != op.BgColorSelectTrimS) { return false; }
            if (this.BgColorSelectTrimE != op.BgColorSelectTrimE) { return false; }

            if (this.BgColorEndTrimF    != op.BgColorEndTrimF) { return false; }
            if (this.BgColorEndTrimS    != op.BgColorEndTrimS) { return false; }
            if (this.BgColorEndTrimE    != op.BgColorEndTrimE) { return false; }

            if (this.BgColorOtherTrim   != op.BgColorOtherTrim) { return false; }


            if (this.IsCtrlReverse != op.IsCtrlReverse) { return false; }
            if(this.IsCloseMessageBoxSkip != op.IsCloseMessageBoxSkip) { return false; }

            if(this.IsKeyframeRaange != op.IsKeyframeRaange) { return false; }
            if (this.IsBeep != op.IsBeep) { return false; }
            // TempMoveSelect is compared as an int, so any value outside the listed ones is still
            // compared normally rather than being treated specially.
            if (this.TempMoveSelect != op.TempMoveSelect) { return false; }

            if(this.IsUseTrashBox != op.IsUseTrashBox) { return false; }


            // The thumbnail sizes are compared whether or not IsThumbSizeCalc is set, so a stored
            // width or height that differs makes the instances unequal even when sizing is
            // automatic.
            if(this.IsThumbSizeCalc != op.IsThumbSizeCalc) { return false; }
            if(this.ThumbHeight != op.ThumbHeight) { return false; }
            if(this.ThumbWidth != op.ThumbWidth) { return false; }

            if(this.IsLeftKeyUpReDraw != op.IsLeftKeyUpReDraw) { return false; }
            // Reached only when every property checked above matched.
            return true;
        }

        /// <summary>
        /// The hash comes from ImageSavePath alone; instances that Equals reports equal always
        /// share that path and so share a hash, while instances that differ only in other
        /// properties get the same hash. Since ImageSavePath is settable, the hash changes whenever
        /// the path is changed.
        /// </summary>
        public override int GetHashCode()
        {
            // A null path maps straight to 0; any other path, including an empty string, goes
            // through string.GetHashCode.
            return this.ImageSavePath == null ? 0 : this.ImageSavePath.GetHashCode();
        }
    }
}
