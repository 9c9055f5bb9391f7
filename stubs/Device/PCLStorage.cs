// Stand-in for PCLStorage: the folders and files Alerts.UploadImages uses, on the local file system
// in the app's data folder (the folder of the settings database).
using System;
using System.IO;
using System.Threading.Tasks;

namespace PCLStorage
{
    /// <summary>
    /// Holds only two of the library's options: PCLStorage also offers GenerateUniqueName and
    /// FailIfExists, which this stub lacks, so code that uses them will not compile against it.
    /// </summary>
    public enum CreationCollisionOption { OpenIfExists, ReplaceExisting }

    public enum FileAccess { Read, ReadAndWrite }

    public class FileSystem
    {
        public static FileSystem Current { get; } = new FileSystem();

        public FileSystemFolder LocalStorage => new FileSystemFolder(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
    }

    public class FileSystemFolder
    {
        public FileSystemFolder(string path) { Path = path; }

        public string Path { get; }

        public Task<FileSystemFolder> CreateFolderAsync(string name, CreationCollisionOption option)
        {
            var path = System.IO.Path.Combine(Path, name);
            if (option == CreationCollisionOption.ReplaceExisting && Directory.Exists(path)) Directory.Delete(path, true);
            Directory.CreateDirectory(path);
            return Task.FromResult(new FileSystemFolder(path));
        }

        public Task<FileSystemFile> CreateFileAsync(string name, CreationCollisionOption option)
        {
            var path = System.IO.Path.Combine(Path, name);
            if (option == CreationCollisionOption.ReplaceExisting || !File.Exists(path)) File.WriteAllBytes(path, new byte[0]);
            return Task.FromResult(new FileSystemFile(path));
        }
    }

    public class FileSystemFile
    {
        public FileSystemFile(string path) { Path = path; }

        public string Path { get; }

        public Task<Stream> OpenAsync(FileAccess access)
        {
            Stream stream = access == FileAccess.Read ? File.OpenRead(Path) : File.Open(Path, FileMode.Open, System.IO.FileAccess.ReadWrite);
            return Task.FromResult(stream);
        }
    }
}
