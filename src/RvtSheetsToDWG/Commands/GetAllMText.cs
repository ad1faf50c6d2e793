/*
 * Merges multi-line text entities in model space that sit close together, reselecting them pass
 * after pass until a pass merges nothing; the selection filter, the merge loop, the width
 * narrowing and the final replacement all share one transaction that is committed once. Two other
 * commands work on their own transactions under a document lock: one clears background fill on
 * paper-space text, and one widens tall, unfilled model-space text by five percent. Each command
 * reads the active document afresh.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;


namespace RvtSheetsToDWG.Commands
{
    public class GetAllMText
    {
        /// <summary>
        /// Evaluated on every access, so each call works on whichever drawing is active at that
        /// moment.
        /// </summary>
        private static Autodesk.AutoCAD.ApplicationServices.Document acDoc => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;


        /// <summary>
        /// New merged texts and erased originals from every pass are committed together at the end;
        /// nothing is kept if the loop throws.
        /// </summary>
        public static void GetMTextObj()
        {
            var db = acDoc.Database;
            var ed = acDoc.Editor;

            // Group 0 selects entities of type MTEXT, and group 67 equal to 0 restricts the
            // selection to model space.
            var selMText = new TypedValue[]
            {
                new TypedValue(0, "MTEXT"),
                new TypedValue(67, 0)
            };

            using (var transaction = db.TransactionManager.StartTransaction())
            {
                ReplaceTxtLoop(ed, db, transaction, selMText);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Pulls each defined width halfway toward the rendered width: Width 100 and ActualWidth 60
        /// give ch 40 and a new Width of 80. A wider rendered width makes ch negative and widens
        /// the text instead.
        /// </summary>
        private static void ChangeWidth(List<MText> mTexts)
        {
            foreach (var mText in mTexts)
            {
                var ch = mText.Width - mText.ActualWidth;
                mText.Width = mText.Width - ch / 2;
            }
        }


        /// <summary>
        /// Clears background fill on every MText whose group 67 is 1, that is, text in paper space.
        /// </summary>
        public static void RemoveMtextBackgroundLayout()
        {
            var db = acDoc.Database;
            var ed = acDoc.Editor;

            using (acDoc.LockDocument())
            {
                using (Transaction transaction = db.TransactionManager.StartTransaction())
                {
                    var selMText = new TypedValue[]
                    {
                        new TypedValue(0, "MTEXT"),
                        new TypedValue(67, 1)
                    };
                    var selResult = ed.SelectAll(new SelectionFilter(selMText));
                    if (selResult.Status == PromptStatus.Error)
                        return;
                    var ids = selResult.Value.GetObjectIds().ToList();

                    var mTexts = ids
                        .Select(id => (MText) transaction.GetObject(id, OpenMode.ForWrite))
                        .ToList();
                    foreach (var mText in mTexts) mText.BackgroundFill = false;

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Widens model-space text that has no background fill and renders at least twice as tall
        /// as its text height. For example, ActualHeight 7 and TextHeight 2.5 give kf 2.8, so Width
        /// 100 becomes 105.
        /// </summary>
        public static void ChangeTxtWidth()
        {
            var db = acDoc.Database;
            var ed = acDoc.Editor;

            using (acDoc.LockDocument())
            {
                using (var transaction = db.TransactionManager.StartTransaction())
                {
                    var selMText = new TypedValue[]
                    {
                        new TypedValue(0, "MTEXT"),
                        new TypedValue(67, 0)
                    };
                    var selResult = ed.SelectAll(new SelectionFilter(selMText));
                    if (selResult.Status != PromptStatus.OK)
                        return;
                    var ids = selResult.Value.GetObjectIds().ToList();
                    var mTexts = ids
                        .Select(id => (MText) transaction.GetObject(id, OpenMode.ForWrite))
                        .ToList();

                    foreach (var mText in mTexts)
                    {
                        if (mText.BackgroundFill) continue;
                        var kf = mText.ActualHeight / mText.TextHeight;
                        // Text shorter than two text heights, such as a single line, keeps its
                        // width.
                        if (kf < 2) continue;
                        mText.Width += mText.Width * 5 / 100;
                    }

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Each pass reselects model-space text, sorts it, narrows the widths, and then merges
        /// every remaining text with the later texts that lie near it. The loop ends when the
        /// selection fails or a pass merges nothing, so merged results can be merged again in the
        /// next pass.
        /// </summary>
        private static void ReplaceTxtLoop(Editor ed, Database db, Transaction transaction, TypedValue[] selMText)
        {
            while (true)
            {
                var usedMTexts = new List<MText>();
                // Model space is where the merged replacement texts are appended.
                var btr = (BlockTableRecord) transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db),
                    OpenMode.ForWrite);
                var selResult = ed.SelectAll(new SelectionFilter(selMText));
                if (selResult.Status != PromptStatus.OK)
                    break;
                var ids = selResult.Value.GetObjectIds().ToList();
                // Sorting top to bottom (descending Y), then left to right, makes each main text
                // the upper-left one, so only texts after it are candidates.
                var mTexts = ids
                    .Select(id => (MText) transaction.GetObject(id, OpenMode.ForWrite))
                    .OrderByDescending(t => t.Location.Y)
                    .ThenBy(t => t.Location.X)
                    .ToList();

                // Runs before the distance tests, so the horizontal threshold uses the narrowed
                // widths.
                ChangeWidth(mTexts);

                for (var i = 0; i < mTexts.Count; i++)
                {
                    var mainText = mTexts[i];
                    var height = mainText.ActualHeight;
                    //Расстояние по вертикали в мм
                    const double top = 1;
                    // Line spacing relative to text height scales the vertical threshold.
                    // ActualHeight 5, LineSpaceDistance 4.2 and TextHeight 2.5 give ki 1.68, so
                    // texts up to 8.4 units away vertically qualify.
                    var ki = mainText.LineSpaceDistance / mainText.TextHeight;
                    //Критерий для объединения по вертикали
                    var lineIndent = top * ki;
                    //Критерий для объединения по горизонтали
                    var colIndent =
                        top; // Расстояние по горизонтали -> пусть будет одинаковым
                    // With colIndent equal to 1, the horizontal threshold is simply this width.
                    var width = mainText.Width;

                    var mTextsF = new List<MText>();
                    for (var j = i + 1; j < mTexts.Count; j++)
                    {
                        var text = mTexts[j];
                        var dh = Math.Abs(mainText.Location.X - text.Location.X);
                        var dv = Math.Abs(mainText.Location.Y - text.Location.Y);
                        // Both distances are measured between insertion points, not bounding
                        // boxes, and both limits must hold for a text to be absorbed.
                        if (!(dv <= height * lineIndent) || !(dh <= width * colIndent))
                            continue;
                        mTextsF.Add(text);
                        usedMTexts.Add(text);
                    }

                    // Only entries after i are removed, so index i+1 still points at the next text
                    // not yet absorbed, and absorbed texts never become main texts.
                    mTexts = mTexts.Except(mTextsF).ToList();
                    if (mTextsF.Any()) ReplaceTexts(mainText, mTextsF, transaction, btr);
                }

                // A pass with no merges means the layout is stable.
                if (!usedMTexts.Any())
                    break;
            }
        }

        /// <summary>
        /// Builds one text at the main text's location with its layer, color, style and attachment.
        /// Contents are the main text followed by the absorbed texts in sorted order, separated by
        /// spaces, and the width is the largest of all their widths. The new text is appended to
        /// model space and registered with the transaction before the originals are erased.
        /// </summary>
        private static void ReplaceTexts(MText mainText, IEnumerable<MText> usedMTexts, Transaction transaction,
            BlockTableRecord btr)
        {
            var newMText = new MText
            {
                Location = mainText.Location,
                Contents = $"{mainText.Contents} {string.Join(" ", usedMTexts.Select(t => t.Contents).ToArray())}",
                Layer = mainText.Layer,
                Color = mainText.Color,
                TextHeight = mainText.TextHeight,
                TextStyleId = mainText.TextStyleId,
                BackgroundFill = mainText.BackgroundFill,
                FlowDirection = mainText.FlowDirection,
                Attachment = mainText.Attachment,
                Width = new List<MText>(usedMTexts) {mainText}.Max(d => d.Width)
            };

            btr.AppendEntity(newMText);
            transaction.AddNewlyCreatedDBObject(newMText, true);
            // Erase needs write access, so objects opened for read are upgraded first.
            if (!mainText.IsWriteEnabled) mainText.UpgradeOpen();
            mainText.Erase();
            foreach (var mText in usedMTexts)
            {
                if (!mText.IsWriteEnabled) mText.UpgradeOpen();
                mText.Erase();
            }
        }
    }
}
