/*
 * Holds one installer step's title, hint, status and detail for binding. Setting Status also
 * announces the brush and glyph derived from it, so the view refreshes all three together.
 */
using System.ComponentModel;
using System.Windows.Media;
namespace AlleLor.Installer;
public class StepVM : INotifyPropertyChanged
{
    public string Title { get; }
    public string Hint { get; }
    private StepStatus _status;
    private string _detail = "";
    public StepVM(string title, string hint) { Title = title; Hint = hint; }
    public StepStatus Status
    {
        get => _status;
        // StatusBrush and Glyph are computed from the status, so they must be announced whenever
        // it changes.
        set { _status = value; Raise(nameof(Status)); Raise(nameof(StatusBrush)); Raise(nameof(Glyph)); }
    }
    public string Detail { get => _detail; set { _detail = value; Raise(nameof(Detail)); } }
    /// <summary>
    /// Pending and any unmatched status use the default brush; each read creates a new brush.
    /// </summary>
    public Brush StatusBrush => _status switch
    {
        StepStatus.Ok => Hex("#3E5F3A"), StepStatus.Warn => Hex("#B0792A"), StepStatus.Block => Hex("#A8462C"),
        StepStatus.Running => Hex("#C8A87C"), _ => Hex("#8A8C9A"),
    };
    /// <summary>
    /// Pending and any other unmatched status show a bullet.
    /// </summary>
    public string Glyph => _status switch { StepStatus.Ok => "✓", StepStatus.Warn => "!",
                                            StepStatus.Block => "✕",
                                            StepStatus.Running => "…", _ => "•" };
    private static SolidColorBrush Hex(string h)
        => new((Color)ColorConverter.ConvertFromString(h));
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
