/*
 * Runs Windows.Media.Ocr on an image file and returns the recognized lines and words as JSON, plus
 * an info command that describes the recognizer. On first use, Init creates one engine from the
 * user profile languages and keeps it for the life of the process. Every WinRT async call goes
 * through Wait, which polls the operation until it leaves the Started state.
 */
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.Foundation;

internal static class Ocr {
    static OcrEngine engine;
    static bool ready;

    // El helper no tiene dispatcher, asi que GetResults sobre un IAsyncOperation
    // sin completar lanzaria. Hay que sondear el estado.
    static T Wait<T>(IAsyncOperation<T> op) {
        Stopwatch sw = Stopwatch.StartNew();
        while (op.Status == AsyncStatus.Started) {
            // Pasados 30 s la operacion se da por atascada: mejor fallar que
            // dejar el helper colgado.
            if (sw.ElapsedMilliseconds > 30000) { op.Cancel(); throw new TimeoutException("El OCR ha tardado demasiado"); }
            // Polls in 1 ms steps during the first 50 ms, then in 5 ms steps.
            Thread.Sleep(sw.ElapsedMilliseconds < 50 ? 1 : 5);
        }
        // An error becomes the exception for its HRESULT, falling back to the error code's own
        // exception when none is mapped.
        if (op.Status == AsyncStatus.Error) throw Marshal.GetExceptionForHR(op.ErrorCode.HResult) ?? op.ErrorCode;
        if (op.Status == AsyncStatus.Canceled) throw new OperationCanceledException();
        return op.GetResults();
    }

    static void Init() {
        if (ready) return;
        // Idiomas del perfil del usuario; queda null si ninguno tiene
        // reconocedor instalado.
        engine = OcrEngine.TryCreateFromUserProfileLanguages();
        // ready is set even when engine stays null, so creation is not retried and Run fails on
        // every call.
        ready = true;
    }

    public static string Info() {
        Init();
        List<string> langs = new List<string>();
        foreach (Windows.Globalization.Language l in OcrEngine.AvailableRecognizerLanguages)
            langs.Add(Json.Str(l.LanguageTag));
        // langs lists every available recognizer language whether or not the engine was created.
        return "{\"max\":" + OcrEngine.MaxImageDimension
            + ",\"langs\":[" + string.Join(",", langs.ToArray()) + "]"
            + ",\"ocr\":" + (engine != null ? "true" : "false") + "}";
    }

    public static string Run(string path) {
        Init();
        if (engine == null) throw new Exception("No hay ningun idioma de OCR instalado en Windows");

        // Each step waits on the one before: file, read stream, decoder, bitmap, recognition; the
        // using blocks dispose the stream and the bitmap.
        StorageFile file = Wait(StorageFile.GetFileFromPathAsync(path));
        using (IRandomAccessStream fs = Wait(file.OpenAsync(FileAccessMode.Read))) {
            BitmapDecoder dec = Wait(BitmapDecoder.CreateAsync(fs));
            using (SoftwareBitmap bmp = Wait(dec.GetSoftwareBitmapAsync())) {
                OcrResult res = Wait(engine.RecognizeAsync(bmp));

                List<string> lines = new List<string>();
                foreach (OcrLine line in res.Lines) {
                    List<string> words = new List<string>();
                    foreach (OcrWord w in line.Words) {
                        Rect b = w.BoundingRect;
                        // Math.Round uses banker's rounding here, so 2.5 becomes 2 and 3.5 becomes
                        // 4.
                        words.Add("{\"t\":" + Json.Str(w.Text)
                            + ",\"x\":" + (int)Math.Round(b.X) + ",\"y\":" + (int)Math.Round(b.Y)
                            + ",\"w\":" + (int)Math.Round(b.Width) + ",\"h\":" + (int)Math.Round(b.Height) + "}");
                    }
                    lines.Add("{\"text\":" + Json.Str(line.Text) + ",\"words\":[" + string.Join(",", words.ToArray()) + "]}");
                }
                return "{\"lines\":[" + string.Join(",", lines.ToArray()) + "]}";
            }
        }
    }
}
