using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AirMediaServer.Model;
using Xunit;

namespace AirMediaServer.Tests
{
    /// <summary>
    /// Media made once with Debian's ffmpeg: a 2 s 320x240 clip with sound, the same without sound
    /// and with 4:3 pixels (displayed 427 wide), a 64x48 photo and a file that is not media.
    /// </summary>
    public sealed class MediaFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "probe-tests-" + Guid.NewGuid().ToString("N"));
        public string Clip { get { return Path.Combine(Folder, "clip.mp4"); } }
        public string Silent { get { return Path.Combine(Folder, "silent.mp4"); } }
        public string Photo { get { return Path.Combine(Folder, "photo.jpg"); } }
        public string NotMedia { get { return Path.Combine(Folder, "notes.mp4"); } }

        public MediaFixture()
        {
            Directory.CreateDirectory(Folder);
            Ffmpeg("-f lavfi -i testsrc=size=320x240:rate=25:duration=2 -f lavfi -i sine=duration=5 -shortest -pix_fmt yuv420p \"" + Clip + "\"");
            Ffmpeg("-f lavfi -i testsrc=size=320x240:rate=25:duration=2 -vf setsar=4/3 -pix_fmt yuv420p \"" + Silent + "\"");
            Ffmpeg("-f lavfi -i testsrc=size=64x48 -frames:v 1 \"" + Photo + "\"");
            File.WriteAllText(NotMedia, "not a video");
        }

        private static void Ffmpeg(string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("ffmpeg", "-v error -y " + arguments) { UseShellExecute = false };
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    public class MediaProbeTests : IClassFixture<MediaFixture>
    {
        private readonly MediaFixture media;

        public MediaProbeTests(MediaFixture fixture)
        {
            media = fixture;
        }

        [Fact]
        public void ProbeReadsDurationSizeAndStreamIndexes()
        {
            ImageDimensions clip = ImageDimensions.ProbeFile(media.Clip);
            Assert.InRange(clip.TotalDuration().TotalSeconds, 1.9, 2.2);
            Assert.Equal(320, clip.GetWidth());
            Assert.Equal(240, clip.GetHeight());
            Assert.Equal(0, clip.GetVideoStreamIndex());
            Assert.Equal(1, clip.GetAudioStreamIndex());

            // No sound: audio index -1; SAR 4:3 stretches the display width, not the coded one.
            ImageDimensions silent = new CachedVideo(media.Silent).Probe(false);
            Assert.Equal(-1, silent.GetAudioStreamIndex());
            Assert.Equal(0, silent.GetVideoStreamIndex());
            Assert.Equal(427, silent.GetWidth());
            Assert.Equal(320, silent.GetNativeWidth());

            ImageDimensions unreadable = ImageDimensions.ProbeFile(media.NotMedia);
            Assert.Equal(TimeSpan.Zero, unreadable.TotalDuration());
            Assert.Equal(0, unreadable.GetWidth());
            Assert.Equal(-1, unreadable.GetVideoStreamIndex());
            Assert.Equal(-1, unreadable.GetAudioStreamIndex());
        }

        [Fact]
        public void VideoFrameIsJpegOfAskedSizeAndEmptyForNonMedia()
        {
            string frameFile = Path.Combine(media.Folder, "frame.jpg");
            using (Stream frame = new CachedVideo(media.Clip).GetVideoFrame(160, 120, 1.0))
            using (FileStream file = File.Create(frameFile))
            {
                Assert.Equal(0xFF, frame.ReadByte());
                Assert.Equal(0xD8, frame.ReadByte());
                frame.Position = 0;
                frame.CopyTo(file);
            }
            ImageDimensions size = ImageDimensions.ProbeFile(frameFile);
            Assert.Equal(160, size.GetWidth());
            Assert.Equal(120, size.GetHeight());

            using (Stream none = new CachedVideo(media.NotMedia).GetVideoFrame(160, 120, 1.0))
            {
                Assert.Equal(0, none.Length);
            }
        }

        [Fact]
        public void SubTitleShowsRunningTimeAndPixelSize()
        {
            FileSystemItem video = new FileSystemItem { FileType = (int)MediaType.Video, FilePath = media.Clip, Index = 0, ShareType = ShareType.Folder };
            FileSystemItem photo = new FileSystemItem { FileType = (int)MediaType.Photo, FilePath = media.Photo, Index = 1, ShareType = ShareType.Folder };
            Assert.Equal("0:02", video.SubTitle);
            Assert.Equal("64 x 48", photo.SubTitle);

            // Later items are probed on the thread pool: no subtitle until that has finished.
            FileSystemItem late = new FileSystemItem { FileType = (int)MediaType.Video, FilePath = media.Clip, Index = 7, ShareType = ShareType.Folder };
            Assert.Null(late.SubTitle);
            for (int i = 0; i < 100 && late.SubTitle == null; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("0:02", late.SubTitle);
        }
    }
}
