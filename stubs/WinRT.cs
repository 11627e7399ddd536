// Stand-in for the WinRT OCR API that src/ocr.cs calls, for hosts that are not Windows: only the
// members it uses, in the namespaces it names. The recognition is handed on to the tesseract
// command (Debian's tesseract-ocr), which reads the image from its stdin.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Foundation {
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public interface IAsyncOperation<T> {
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        void Cancel();
        T GetResults();
    }

    public struct Rect { public double X, Y, Width, Height; }

    // The work runs on a pool thread; Status stays Started until it ends.
    internal sealed class Operation<T> : IAsyncOperation<T> {
        readonly Task<T> task;
        volatile bool canceled;

        public Operation(Func<T> work) { task = Task.Run(work); }

        public AsyncStatus Status {
            get {
                if (canceled) return AsyncStatus.Canceled;
                if (!task.IsCompleted) return AsyncStatus.Started;
                return task.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed;
            }
        }

        public Exception ErrorCode { get { return task.IsFaulted ? task.Exception.GetBaseException() : null; } }

        public void Cancel() { if (!task.IsCompleted) canceled = true; }

        public T GetResults() {
            if (Status != AsyncStatus.Completed) throw new InvalidOperationException("The operation is " + Status);
            return task.Result;
        }
    }
}

namespace Windows.Storage {
    public enum FileAccessMode { Read }

    public sealed class StorageFile {
        readonly string path;

        StorageFile(string path) { this.path = path; }

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) {
            return new Operation<StorageFile>(delegate {
                if (!File.Exists(path)) throw new FileNotFoundException("The file does not exist: " + path, path);
                return new StorageFile(path);
            });
        }

        /// <summary>
        /// The mode argument is ignored and the file is always opened read-only in this stub,
        /// whereas Windows opens it for writing too when ReadWrite is passed, a value this enum
        /// lacks.
        /// </summary>
        public IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode mode) {
            return new Operation<IRandomAccessStream>(() => new RandomAccessStream(File.OpenRead(path)));
        }
    }
}

namespace Windows.Storage.Streams {
    public interface IRandomAccessStream : IDisposable { }

    internal sealed class RandomAccessStream : IRandomAccessStream {
        internal readonly Stream Stream;
        internal RandomAccessStream(Stream stream) { Stream = stream; }
        public void Dispose() { Stream.Dispose(); }
    }
}

namespace Windows.Graphics.Imaging {
    // The image's bytes as the file holds them: tesseract decodes them itself.
    public sealed class BitmapDecoder {
        readonly byte[] bytes;

        BitmapDecoder(byte[] bytes) { this.bytes = bytes; }

        /// <summary>
        /// The bytes are copied without decoding, so a file that is not an image is accepted here
        /// and fails only when tesseract reads it, whereas the Windows CreateAsync fails on a
        /// format it cannot decode.
        /// </summary>
        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream) {
            return new Operation<BitmapDecoder>(delegate {
                MemoryStream m = new MemoryStream();
                ((RandomAccessStream)stream).Stream.CopyTo(m);
                return new BitmapDecoder(m.ToArray());
            });
        }

        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync() {
            return new Operation<SoftwareBitmap>(() => new SoftwareBitmap(bytes));
        }
    }

    public sealed class SoftwareBitmap : IDisposable {
        internal readonly byte[] Bytes;
        internal SoftwareBitmap(byte[] bytes) { Bytes = bytes; }
        /// <summary>
        /// Dispose does nothing in this stub, while the Windows class releases the bitmap's memory.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Windows.Globalization {
    public sealed class Language {
        // The tesseract language code, e.g. eng.
        internal readonly string Code;

        internal Language(string code) { Code = code; }

        // The BCP-47 name of the neutral culture whose three-letter code is tesseract's.
        public string LanguageTag {
            get {
                foreach (CultureInfo c in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
                    if (c.ThreeLetterISOLanguageName == Code) return c.Name;
                return Code;
            }
        }
    }
}

namespace Windows.Media.Ocr {
    public sealed class OcrEngine {
        readonly string langs;

        OcrEngine(string langs) { this.langs = langs; }

        // The largest image side tesseract takes.
        public static uint MaxImageDimension { get { return 32767; } }

        // What tesseract --list-langs lists after its heading, osd (script detection) left out.
        public static IReadOnlyList<Language> AvailableRecognizerLanguages {
            get {
                List<Language> r = new List<Language>();
                string[] lines = Tesseract(null, "--list-langs").Split('\n');
                for (int i = 1; i < lines.Length; i++) {
                    string code = lines[i].Trim();
                    if (code.Length > 0 && code != "osd") r.Add(new Language(code));
                }
                return r;
            }
        }

        /// <summary>
        /// Every installed tesseract language goes into one engine, joined with "+", instead of the
        /// user's profile languages that the Windows method picks from; null comes only when none
        /// is installed.
        /// </summary>
        public static OcrEngine TryCreateFromUserProfileLanguages() {
            List<string> codes = new List<string>();
            foreach (Language l in AvailableRecognizerLanguages) codes.Add(l.Code);
            return codes.Count == 0 ? null : new OcrEngine(string.Join("+", codes));
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) {
            return new Operation<OcrResult>(delegate {
                string tsv = Tesseract(bitmap.Bytes, "stdin", "stdout", "-l", langs, "tsv");
                // Columns: level page block par line word left top width height conf text. Rows of
                // level 5 are words, in reading order; those of one line share block, par and line.
                List<OcrLine> lines = new List<OcrLine>();
                string key = null;
                foreach (string row in tsv.Split('\n')) {
                    string[] c = row.TrimEnd('\r').Split('\t');
                    if (c.Length < 12 || c[0] != "5" || c[11].Trim().Length == 0) continue;
                    string k = c[2] + " " + c[3] + " " + c[4];
                    if (k != key) { lines.Add(new OcrLine()); key = k; }
                    Rect b = new Rect { X = int.Parse(c[6]), Y = int.Parse(c[7]), Width = int.Parse(c[8]), Height = int.Parse(c[9]) };
                    lines[lines.Count - 1].words.Add(new OcrWord(c[11], b));
                }
                return new OcrResult(lines);
            });
        }

        // Runs tesseract with input on its stdin, and returns what it writes on stdout.
        static string Tesseract(byte[] input, params string[] args) {
            ProcessStartInfo psi = new ProcessStartInfo("tesseract", string.Join(" ", args)) {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
            };
            using (Process p = Process.Start(psi)) {
                Task<string> err = p.StandardError.ReadToEndAsync();
                Task<string> output = p.StandardOutput.ReadToEndAsync();
                if (input != null) p.StandardInput.BaseStream.Write(input, 0, input.Length);
                p.StandardInput.Close();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception("tesseract: " + err.Result.Trim());
                return output.Result;
            }
        }
    }

    public sealed class OcrResult {
        internal OcrResult(IReadOnlyList<OcrLine> lines) { Lines = lines; }
        public IReadOnlyList<OcrLine> Lines { get; private set; }
    }

    public sealed class OcrLine {
        internal readonly List<OcrWord> words = new List<OcrWord>();
        public IReadOnlyList<OcrWord> Words { get { return words; } }
        public string Text { get { return string.Join(" ", words.ConvertAll(w => w.Text)); } }
    }

    public sealed class OcrWord {
        internal OcrWord(string text, Rect box) { Text = text; BoundingRect = box; }
        public string Text { get; private set; }
        public Rect BoundingRect { get; private set; }
    }
}
