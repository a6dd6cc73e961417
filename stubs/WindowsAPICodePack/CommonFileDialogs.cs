// Stand-in for the Microsoft.WindowsAPICodePack dialogs (Windows shell dialogs; no package here serves them
// for Mono). The members 003_DordaZo calls, handed on to WinForms' own dialogs.
using System;
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellObject
    {
        public ShellObject(string parsingName) { ParsingName = parsingName; }
        public string ParsingName { get; }
    }
}

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    using Microsoft.WindowsAPICodePack.Shell;

    public enum CommonFileDialogResult { None = 0, Ok = 1, Cancel = 2 }

    public class CommonFileDialogFilter
    {
        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            DisplayName = displayName;
            ExtensionList = extensionList;
        }
        public string DisplayName { get; }
        public string ExtensionList { get; }
        // "png" or "png,jpg" -> "PNG File|*.png;*.jpg"
        internal string ToWinForms()
        {
            var parts = ExtensionList.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            return DisplayName + "|" + string.Join(";", Array.ConvertAll(parts, p => "*." + p.Trim().TrimStart('*', '.')));
        }
    }

    public abstract class CommonFileDialog : IDisposable
    {
        public string InitialDirectory { get; set; }
        public string DefaultFileName { get; set; }
        public string Title { get; set; }
        public string FileName { get; protected set; }
        public Collection<CommonFileDialogFilter> Filters { get; } = new Collection<CommonFileDialogFilter>();
        public ShellObject FileAsShellObject => FileName == null ? null : new ShellObject(FileName);

        protected string FilterString()
        {
            var list = new System.Collections.Generic.List<string>();
            foreach (var f in Filters) list.Add(f.ToWinForms());
            return string.Join("|", list);
        }

        public abstract CommonFileDialogResult ShowDialog();

        protected CommonFileDialogResult Show(CommonDialog dialog, Func<string> picked)
        {
            using (dialog)
            {
                if (dialog.ShowDialog() != DialogResult.OK) return CommonFileDialogResult.Cancel;
                FileName = picked();
                return CommonFileDialogResult.Ok;
            }
        }

        public void Dispose() { }
    }

    public class CommonOpenFileDialog : CommonFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public bool Multiselect { get; set; }

        public override CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
            {
                var fb = new FolderBrowserDialog { SelectedPath = InitialDirectory ?? string.Empty };
                return Show(fb, () => fb.SelectedPath);
            }
            var od = new OpenFileDialog { InitialDirectory = InitialDirectory, FileName = DefaultFileName, Filter = FilterString(), Multiselect = Multiselect };
            if (Title != null) od.Title = Title;
            return Show(od, () => od.FileName);
        }
    }

    public class CommonSaveFileDialog : CommonFileDialog
    {
        public override CommonFileDialogResult ShowDialog()
        {
            var sd = new SaveFileDialog { InitialDirectory = InitialDirectory, FileName = DefaultFileName, Filter = FilterString() };
            if (Title != null) sd.Title = Title;
            return Show(sd, () => sd.FileName);
        }
    }
}
