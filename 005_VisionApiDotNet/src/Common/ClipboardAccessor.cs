/*
 * Puts text or an image on the system clipboard from WPF code. The SetTexts overloads turn rows of
 * cells into tab-separated text and pass it to SetText. SetText and SetImage each wrap their
 * content in a DataObject and hand it to SetDataObject. That private method does the actual write,
 * retrying while the clipboard is busy and showing the last error in a message box if every
 * attempt fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;

namespace VisionApiDotNet.Common
{
    /// <summary>
    /// クリップボードにコピーするクラス
    /// </summary>
    public static class ClipboardAccessor
    {
        /// <summary>
        /// Clipboard-busy HRESULT, kept unsigned here and cast with unchecked to int when compared
        /// against Exception.HResult, which is signed.
        /// </summary>
        private const uint CLIPBRD_E_CANT_OPEN = 0x800401D0;

        /// <summary>単一TEXT(CF_TEXT)をコピーする</summary>
        /// <param name="text"></param>
        public static void SetText(string text)
        {
            var dataObject = new DataObject();
            dataObject.SetText(text);
            SetDataObject(dataObject);
        }

        /// <summary>
        /// Table形式(TAB区切り)で複数行TEXT(CF_TEXT)をコピーする
        /// </summary>
        /// <param name="textsList"></param>
        public static void SetTexts(IEnumerable<IEnumerable<string>> textsList)
        {
            var sb = new StringBuilder();
            // Each inner sequence becomes one line, and AppendLine also leaves a line break after
            // the last row. For example, rows {"a","b"} and {"c"} give a, tab, b, line break, c,
            // line break.
            foreach (IEnumerable<string> texts in textsList)
            {
                sb.AppendLine(string.Join("\t", texts));
            }
            SetText(sb.ToString());
        }

        /// <summary>
        /// Table形式(TAB区切り)で単一行TEXT(CF_TEXT)をコピーする（paramsで呼ぶ）
        /// </summary>
        /// <param name="texts"></param>
        public static void SetTexts(params string[] texts)
        {
            // The cast makes the call bind to the IEnumerable<string> overload. Without it, the
            // string[] argument would pick this params overload again and recurse without end.
            SetTexts((IEnumerable<string>)texts);
        }

        /// <summary>
        /// Table形式(TAB区切り)で単一行TEXT(CF_TEXT)をコピーする
        /// </summary>
        /// <param name="texts"></param>
        public static void SetTexts(IEnumerable<string> texts)
        {
            SetText(string.Join("\t", texts));
        }

        /// <summary>BitmapSourceをコピーする</summary>
        /// <param name="bitmapSource"></param>
        public static void SetImage(BitmapSource bitmapSource)
        {
            var dataObject = new DataObject();
            dataObject.SetImage(bitmapSource);
            SetDataObject(dataObject);
        }

        private static void SetDataObject(IDataObject dataObject)
        {
            Exception exception = null;
            // Makes up to five attempts with a 100 ms pause after each failure, so a fully failed
            // write takes about half a second before the message box appears.
            for (var i = 0; i < 5; i++) //リトライ5回
            {
                try
                {
                    // Passing true asks the clipboard to keep the data after the application
                    // exits, and Flush renders it there immediately.
                    Clipboard.SetDataObject(dataObject, true);
                    Clipboard.Flush();
                    return;
                }
                catch (Exception e)
                {
                    // Opening the clipboard can fail even though this object has already become
                    // the clipboard content. In that case the copy succeeded, so the method
                    // returns without reporting an error.
                    if (e.HResult == unchecked((int)CLIPBRD_E_CANT_OPEN) &&
                                Clipboard.IsCurrent(dataObject))
                        return; //エラーメッセージ出さない
                    exception = e;
                }
                Thread.Sleep(100); //クリップボードアクセスできるまで、少し待つ
            }

            if(exception != null)
            {
                MessageBox.Show(exception.ToString());
            }
        }
    }
}
