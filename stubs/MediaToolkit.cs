// Stand-in for the MediaToolkit library, which no package registry here serves. It is a small
// working replacement: Engine.Convert hands the conversion on to the ffmpeg program, which must be
// on the PATH.

using System.Diagnostics;
using System.Globalization;
using MediaToolkit.Model;
using MediaToolkit.Options;

namespace MediaToolkit.Model
{
    /// <summary>
    /// A media file named by its path.
    /// </summary>
    public class MediaFile
    {
        public string Filename { get; set; } = "";
    }
}

namespace MediaToolkit.Options
{
    /// <summary>
    /// Audio sample rates; each value is the rate in hertz.
    /// </summary>
    public enum AudioSampleRate
    {
        Hz44100 = 44100,
    }

    /// <summary>
    /// Settings of a conversion; a setting left null keeps ffmpeg's default.
    /// </summary>
    public class ConversionOptions
    {
        /// <summary>
        /// Audio bit rate in bits per second.
        /// </summary>
        public int? AudioBitRate { get; set; }

        public AudioSampleRate? AudioSampleRate { get; set; }
    }
}

namespace MediaToolkit
{
    /// <summary>
    /// Converts media files by running ffmpeg.
    /// </summary>
    public class Engine : IDisposable
    {
        /// <summary>
        /// Converts input into output, the output format taken from the output file name; an
        /// existing output file is overwritten. Throws when ffmpeg cannot be started or fails.
        /// </summary>
        public void Convert(MediaFile input, MediaFile output, ConversionOptions options)
        {
            var startInfo = new ProcessStartInfo("ffmpeg")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
            };
            startInfo.ArgumentList.Add("-y");
            startInfo.ArgumentList.Add("-i");
            startInfo.ArgumentList.Add(input.Filename);
            if (options.AudioBitRate != null)
            {
                startInfo.ArgumentList.Add("-b:a");
                startInfo.ArgumentList.Add(options.AudioBitRate.Value.ToString(CultureInfo.InvariantCulture));
            }
            if (options.AudioSampleRate != null)
            {
                startInfo.ArgumentList.Add("-ar");
                startInfo.ArgumentList.Add(((int)options.AudioSampleRate.Value).ToString(CultureInfo.InvariantCulture));
            }
            startInfo.ArgumentList.Add(output.Filename);

            Process process;
            try
            {
                process = Process.Start(startInfo)!;
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("ffmpeg could not be started: " + exception.Message, exception);
            }

            using (process)
            {
                // ffmpeg writes its progress to standard error; it is read to the end so that the
                // process never blocks on a full pipe.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    string lastLine = error.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "";
                    throw new InvalidOperationException($"ffmpeg failed (exit code {process.ExitCode}): {lastLine}");
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
