namespace MTPControl.ViewModel
{
    public class FilesViewModel : BaseViewModel
    {
        /// <summary>
        /// One file on the device: its name and its full device path.
        /// </summary>
        public class Info
        {
            public Info(string name, string fullName)
            {
                Name = name;
                FullName = fullName;
            }

            public string Name { get; }
            public string FileName => Name;
            public string FullName { get; }
        }
    }
}
