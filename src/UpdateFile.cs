using System.IO;

namespace ValteLin
{
    /// <summary>
    /// Container for the file with the firmeware for the update process
    /// </summary>
    public class UpdateFile : FirmwareDefinition
    {
        /// <summary>
        /// The Fullpath to the file
        /// </summary>
        public string FilePath
        {
            get { return GetValue() as string; }
            // Setting the path also fills FileDir and FileName. A null path makes both null.
            set
            {
                FileDir = Path.GetDirectoryName(value);
                FileName= Path.GetFileName(value);
                SetValue(value);
            }
        }
        /// <summary>
        /// The directory of the file
        /// </summary>
        public string FileDir {
            get { return GetValue() as string; }
            private set { SetValue(value); }
        }
        /// <summary>
        /// The name of the file
        /// </summary>
        public string FileName {
            get { return GetValue() as string; }
            private set { SetValue(value); }
        }
        /// <summary>
        /// if the file hasn't got any errors (wrong filetype, errors on data)
        /// </summary>
        public bool IsValid { get; set; }
        /// <summary>
        /// if this file has been validated, it is still possible that this file has been set up incorrectly and has to be excluded from the update process 
        /// </summary>
        public bool IsValidated { get; set; }
        /// <summary>
        /// if the file is selected for the update process
        /// </summary>
        public bool IsSelected { get; set; }

        /// <summary>
        /// Returns a clone of the current UpdateFile
        /// </summary>
        /// <returns>A clone of the current UpdateFile</returns>
        public UpdateFile Copy()
        {
            // IsSelected is not copied, so the clone starts unselected.
            return new UpdateFile
            {
                FilePath = FilePath,
                DeviceTypeId = DeviceTypeId,
                Version = Version,
                BuildNumber = BuildNumber,
                IsValid = IsValid,
                IsValidated = IsValidated,
                SubTypeName = SubTypeName,
                Pta = Pta
            };
        }
    }
}
