// Stand-in for Plugin.Media (the phone's photo gallery): the gallery is a folder, the setting
// GALLERY_FOLDER (default $HOME/Pictures); a pick returns its newest file, none when it is empty.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public class CrossMedia
    {
        public static CrossMedia Current { get; } = new CrossMedia();

        public Task<MediaFile> PickPhotoAsync()
        {
            var folder = Environment.GetEnvironmentVariable("GALLERY_FOLDER")
                         ?? Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", "Pictures");
            var newest = Directory.Exists(folder)
                ? new DirectoryInfo(folder).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
                : null;
            return Task.FromResult(newest == null ? null : new MediaFile(newest.FullName));
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public class MediaFile
    {
        public MediaFile(string path) { Path = path; }

        public string Path { get; }

        public Stream GetStream() => File.OpenRead(Path);
    }
}
