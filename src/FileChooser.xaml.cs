/*
 * Lets the user pick files either through the system OpenFileDialog or through its own window
 * listing the .zip, .hex and .lcr files of InitialDirectory. The mode is fixed in the constructor.
 * ShowDialog copies Filter, InitialDirectory and Multiselect to the dialog or applies them to the
 * list, and FileNames reads the result from the dialog or from the selection stored by the button
 * handler.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ValteLin
{
    /// <summary>
    ///     Interaction logic for FileChooser.xaml
    /// </summary>
    public partial class FileChooser : Window
    {
        /// <summary>
        /// Set only in list mode by the button handler, and null until then.
        /// </summary>
        private string[] _fileNames;
        private readonly OpenFileDialog _fd;

        /// <summary>
        /// Maps file name to full path for the list; it is created only in list mode, so it is null
        /// in dialog mode.
        /// </summary>
        public Dictionary<string, string> ListData { get; private set; }

        public string[] FileNames => OpenFileDialogMode ? _fd.FileNames : _fileNames;
        public string Filter { get; set; }
        public int FilterIndex { get; set; }
        public bool RestoreDirectory { get; set; }
        public bool Multiselect { get; set; }
        public string InitialDirectory { get; set; }

        public bool OpenFileDialogMode { get; private set; }

        public FileChooser(bool openFileDialogMode)
        {
            this.OpenFileDialogMode = openFileDialogMode;
            if (openFileDialogMode)
            {
                _fd = new OpenFileDialog
                {
                    Filter = Filter,
                    FilterIndex = 0,
                    RestoreDirectory = false,
                    InitialDirectory = InitialDirectory,
                    Multiselect = Multiselect
                };
            }
            else
            {
                InitializeComponent();

                ListData = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Adds each file whose name ends in one of the extensions, ignoring case, keyed by its
        /// file name; an empty InitialDirectory leaves the list empty.
        /// </summary>
        private void ReadDirectory()
        {
            if (string.IsNullOrEmpty(InitialDirectory)) return;

            var extensions = new[] { ".zip", ".hex", ".lcr" };
            var files = Directory.GetFiles(InitialDirectory, "*.*");
            foreach (var file in files)
            {
                foreach (var extension in extensions)
                {
                    if (file.EndsWith(extension, StringComparison.CurrentCultureIgnoreCase))
                    {
                        ListData.Add(Path.GetFileName(file), file);
                    }
                }
            }
        }


        /// <summary>
        /// OK collects the full paths of the selected entries and sets DialogResult true only if at
        /// least one was chosen; any other button sets false and an empty array.
        /// </summary>
        private void CloseBt_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;

            if (button == OkBt)
            {
                var selected = new List<string>();
                foreach (KeyValuePair<string, string> item in List.SelectedItems)
                {
                    selected.Add(item.Value);
                }

                _fileNames = selected.ToArray();
                DialogResult = _fileNames.Length > 0;
            }
            else
            {
                DialogResult = false;
                _fileNames = new string[0];
            }

            Close();
        }

        public bool? ShowDialog(Window owner)
        {
            if (OpenFileDialogMode)
            {
                _fd.Filter = Filter;
                _fd.InitialDirectory = InitialDirectory;
                _fd.Multiselect = Multiselect;
                return _fd.ShowDialog(owner);
            }
            // The directory is read here rather than in the constructor, so the properties
            // assigned after construction take effect.
            Owner = owner;
            ReadDirectory();

            List.SelectionMode = Multiselect ? SelectionMode.Extended : SelectionMode.Single;

            return base.ShowDialog();
        }

        private void List_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }
    }
}
