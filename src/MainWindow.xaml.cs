/*
 * Queues video files and encodes them one at a time by running HandBrakeCLI.exe with the preset
 * chosen in the combo box. Paths come from the file dialog or from drag and drop, and dropped
 * folders are searched recursively for .mkv, .mp4, .avi, .mov and .ts files. Every path lands in
 * _files, which the list view shows directly. StartButton_Click walks that list in order, awaits
 * RunHandBrake for each entry and writes the result beside the input. Encoder output and progress
 * reach the UI through AppendLog, which marshals to the dispatcher, and _cts exists only while a
 * batch runs, so Cancel has an effect only then.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Linq;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace MagicBrake.Win;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set at the start of a batch and reset to null in its finally block, so it is non-null only
    /// while encoding.
    /// </summary>
    private CancellationTokenSource? _cts;

    public MainWindow()
    {
        InitializeComponent();
        // A plain List raises no change notifications, so each method that changes _files calls
        // Items.Refresh afterwards.
        FilesListView.ItemsSource = _files;
    }

    /// <summary>
    /// Full paths in queue order, with duplicates kept out by Contains checks that compare
    /// ordinally and case-sensitively.
    /// </summary>
    private readonly List<string> _files = new List<string>();

    /// <summary>
    /// Folder scanning runs on the thread pool, while the code after each await resumes on the UI
    /// thread, so the merge into _files below happens there.
    /// </summary>
    private async Task AddFilesAsync(IEnumerable<string> files)
    {
        bool added = false;

        // Partition input: directories vs files
        var dirs = files.Where(f => Directory.Exists(f)).ToList();
        var filePaths = new List<string>();

	if (dirs.Count > 0)
	{
	    StatusText.Text = "Scanning folders...";
	
	    // Phase 1: count all media files (fast pass, mostly metadata)
	    int total = 0;
	    foreach (var dir in dirs)
	    {
	        // Counting first gives a fixed total for the progress text; for example, folders
	        // holding 3 and 5 videos give a total of 8.
	        total += await Task.Run(() => CountMediaFiles(dir));
	    }
	
	    // Phase 2: enumerate and update UI
	    int processed = 0;
	    foreach (var dir in dirs)
	    {
	        await Task.Run(() =>
	        {
	            foreach (var f in EnumerateMediaFilesInDirectory(dir))
	            {
	                lock (filePaths)
	                    filePaths.Add(f);
	
	                Interlocked.Increment(ref processed);
	                // Invoke blocks the worker until the UI shows the text; processed runs across
	                // all folders, giving text such as "Scanning: 4/8 files found".
	                Dispatcher.Invoke(() => StatusText.Text = $"Scanning: {processed}/{total} files found");
	            }
	        });
	    }
	}

        // Add explicit files
        foreach (var file in files.Where(f => !Directory.Exists(f)))
        {
            // Explicit paths skip the extension filter, so anything picked under "All files" is
            // queued as is.
            filePaths.Add(file);
        }

        // Merge into main list on UI thread
        foreach (var path in filePaths)
        {
            if (!_files.Contains(path))
            {
                _files.Add(path);
                added = true;
            }
        }

        // The view is refreshed only when at least one new path was added.
        if (added)
        {
            FilesListView.Items.Refresh();
        }

        StatusText.Text = "Ready";
    }

    /// <summary>
    /// Walks folders in the same way as EnumerateMediaFilesInDirectory: a folder whose files cannot
    /// be listed is skipped together with its subfolders. The count therefore matches the later
    /// enumeration unless the disk changes in between.
    /// </summary>
    private int CountMediaFiles(string dir)
    {
        // Extensions are compared without regard to case, so ".MKV" also counts.
        var exts = new[] { ".mkv", ".mp4", ".avi", ".mov", ".ts" };
        int count = 0;
        var stack = new Stack<string>();
        stack.Push(dir);

        while (stack.Count > 0)
        {
            var d = stack.Pop();
            try
            {
                foreach (var file in Directory.GetFiles(d))
                    if (exts.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                        count++;

                foreach (var sub in Directory.GetDirectories(d))
                    stack.Push(sub);
            }
            catch { }
        }
        return count;
    }

    private void AddFilesButton_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Multiselect = true,
            Filter = "Video files|*.mkv;*.mp4;*.avi;*.mov;*.ts|All files|*.*"
        };

        // ShowDialog returns a nullable bool, and only an explicit OK gives true.
        if (dlg.ShowDialog() == true)
            AddFilesAsync(dlg.FileNames);
    }

    private void AddFiles(IEnumerable<string> files)
    {
        bool added = false;

        foreach (var file in files)
        {
            if (Directory.Exists(file))
            {
                foreach (var f in EnumerateMediaFilesInDirectory(file))
                {
                    if (!_files.Contains(f))
                    {
                        _files.Add(f);
                        added = true;
                    }
                }
            }
            else
            {
                if (!_files.Contains(file))
                {
                    _files.Add(file);
                    added = true;
                }
            }
        }

        if (added)
        {
            FilesListView.Items.Refresh();
        }
    }

    /// <summary>
    /// Depth-first walk with an explicit stack, yielding lazily, so the caller receives each
    /// folder's matches as soon as that folder is read. Because of the stack, the last subfolder
    /// listed is visited first.
    /// </summary>
    private IEnumerable<string> EnumerateMediaFilesInDirectory(string dir)
    {
        var exts = new[] { ".mkv", ".mp4", ".avi", ".mov", ".ts" };
        var stack = new Stack<string>();
        stack.Push(dir);

        while (stack.Count > 0)
        {
            var d = stack.Pop();
            string[] files;

            try
            {
                files = Directory.GetFiles(d);
            }
            catch
            {
                continue;
            }

            foreach (var file in files)
            {
                if (exts.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                    yield return file;
            }

            string[] subdirs;
            try
            {
                subdirs = Directory.GetDirectories(d);
            }
            catch
            {
                subdirs = Array.Empty<string>();
            }

            foreach (var sub in subdirs)
                stack.Push(sub);
        }
    }

    /// <summary>
    /// Encodes the queued files one after another on the UI thread's async flow, so only one
    /// encoder runs at a time.
    /// </summary>
    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        if (_files.Count == 0)
            return;

        StartButton.IsEnabled = false;
        CancelButton.IsEnabled = true;
        // The batch walks _files by index, so removing or clearing entries while it runs would
        // shift the rest and skip files. Adding only appends, so it stays open.
        RemoveSelectedButton.IsEnabled = false;
        ClearButton.IsEnabled = false;
        _cts = new CancellationTokenSource();

        ProgressBar.Value = 0;
        LogTextBox.Clear();

        // Falls back to this preset name when no combo item is selected.
        string preset = (PresetCombo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()
                        ?? "Very Fast 1080p30";

        try
        {
            for (int i = 0; i < _files.Count; i++)
            {
                // Checked before each file, so a cancel between encodes stops before the next one
                // starts.
                _cts.Token.ThrowIfCancellationRequested();

                var input = _files[i];
                var output = GetOutputPath(input);
                AppendLog($"Starting: {input} -> {output} with preset '{preset}'\n");

                await RunHandBrake(input, output, preset, _cts.Token);

                // With 3 files, progress reads 33.3, 66.7 and then 100; files appended during the
                // run raise Count and lower the percentage.
                ProgressBar.Value = ((i + 1) / (double)_files.Count) * 100.0;
            }
            AppendLog("All files processed\n");
        }
        catch (OperationCanceledException)
        {
            AppendLog("Operation cancelled\n");
        }
        catch (Exception ex)
        {
            // Any other failure, such as a non-zero exit code, ends the whole batch, and the
            // remaining files are not encoded.
            AppendLog($"Error: {ex.Message}\n");
        }
        finally
        {
            StartButton.IsEnabled = true;
            CancelButton.IsEnabled = false;
            RemoveSelectedButton.IsEnabled = true;
            ClearButton.IsEnabled = true;
            // With _cts cleared, CancelButton_Click does nothing until the next batch.
            _cts = null;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
    }

    private string GetOutputPath(string input)
    {
        // GetDirectoryName gives null for a root path, in which case the current directory is
        // used.
        var dir = Path.GetDirectoryName(input) ?? Environment.CurrentDirectory;
        var name = Path.GetFileNameWithoutExtension(input);
        // Queued inputs that differ only in extension would share one output, so each keeps its
        // extension in the name: "clip.mkv" and "clip.avi" become "clip-mkv-hb.mp4" and
        // "clip-avi-hb.mp4".
        if (_files.Any(f => f != input && string.Equals(Path.ChangeExtension(f, null),
                Path.ChangeExtension(input, null), StringComparison.OrdinalIgnoreCase)))
            name += "-" + Path.GetExtension(input).TrimStart('.');
        // For example, "D:\v\clip.mkv" becomes "D:\v\clip-hb.mp4" when no other queued input
        // shares its base name.
        return Path.Combine(dir, $"{name}-hb.mp4");
    }

    private Task RunHandBrake(string input, string output, string preset, CancellationToken token)
    {
        // Run the encoder process in Task.Run and forward its output to the log
        return Task.Run(async () =>
        {
            var psi = new ProcessStartInfo
            {
                FileName = "HandBrakeCLI.exe",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes each value as a separate argument, so paths containing spaces
            // need no manual quoting.
            psi.ArgumentList.Add("-i");
            psi.ArgumentList.Add(input);
            psi.ArgumentList.Add("-o");
            psi.ArgumentList.Add(output);
            psi.ArgumentList.Add($"--preset={preset}");

            using var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
            // These handlers run on background threads, and AppendLog moves the text onto the UI
            // thread.
            proc.OutputDataReceived += (_, e) => { if (e.Data != null) AppendLog(e.Data + "\n"); };
            proc.ErrorDataReceived += (_, e) => { if (e.Data != null) AppendLog("ERR: " + e.Data + "\n"); };

            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();
            // Cancelling kills the encoder. Declared after proc, this is disposed before it.
            using var killOnCancel = token.Register(() => proc.Kill());

            // Basic wait loop that respects cancellation
            while (!proc.HasExited)
            {
                // Cancelling kills the encoder and stops this wait. The Delay below also throws
                // OperationCanceledException, which StartButton_Click reports as "Operation
                // cancelled".
                token.ThrowIfCancellationRequested();
                await Task.Delay(200, token);
            }
            // The encoder has exited. This wait returns once its last output lines reach the log.
            proc.WaitForExit();

            // The exception carries the exit code, which StartButton_Click logs as "Error: ...".
            if (proc.ExitCode != 0)
            {
                throw new Exception($"HandBrakeCLI exited with code {proc.ExitCode}");
            }
        }, token);
    }

    /// <summary>
    /// Invoke is synchronous, so each caller waits until its text is shown, which keeps lines from
    /// a single source in order.
    /// </summary>
    private void AppendLog(string text)
    {
        Dispatcher.Invoke(() =>
        {
            LogTextBox.AppendText(text);
            LogTextBox.ScrollToEnd();
        });
    }

    /// <summary>
    /// Shows the copy cursor only for file drops, and the drop is refused for anything else.
    /// </summary>
    private void FilesListView_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void FilesListView_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // FileDrop data is an array of full paths that may mix folders and files, and
            // AddFilesAsync sorts them.
            var items = (string[])e.Data.GetData(DataFormats.FileDrop)!;
            AddFilesAsync(items);
        }
    }

    private void RemoveSelectedButton_Click(object sender, RoutedEventArgs e)
    {
        // Take a snapshot of selected items first
        var toRemove = FilesListView.SelectedItems.Cast<string>().ToList();
        if (toRemove.Count == 0) return;

        // Remove deletes the first equal entry, and the Contains checks keep each path in the list
        // only once.
        foreach (var item in toRemove)
        {
            _files.Remove(item);  // mutate the collection
        }

        FilesListView.Items.Refresh();
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while a batch runs, because the loop in StartButton_Click indexes into _files.
        _files.Clear();
        FilesListView.Items.Refresh();
    }
}
