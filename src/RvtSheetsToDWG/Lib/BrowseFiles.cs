using System;
using Autodesk.AutoCAD.Windows;

namespace RvtSheetsToDWG.Lib
{
    public class BrowseFiles
    {

        /// <summary>
        /// Open dwg file
        /// </summary>
        /// <returns> Возвращает плагину массив строк`string[]` с файлами + расширение.
        /// Чтобы достался нужный файл, в циклы foreach или for для обхода этого массива нужно вставлять путь и имя к файлу </returns>
        public string[] BrowseOpenDwg()
        {
            var openFileDialog = new OpenFileDialog(
                "Select DWG files",
                string.Empty,
                "dwg",
                string.Empty,
                OpenFileDialog.OpenFileDialogFlags.AllowMultiple);
            if (openFileDialog.ShowModal() == true)
            {
                return openFileDialog.GetFilenames();
            }
            // Cancelling throws instead of returning an empty array, so callers must catch
            // OperationCanceledException.
            throw new OperationCanceledException();
        }
        
    }
}
