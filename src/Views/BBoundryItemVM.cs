using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using BBoundry.Models;
using BBoundry.Services;

namespace BBoundry.Views;

/// <summary>One tile in a fence, shown through the item template.</summary>
public class BBoundryItemVM : INotifyPropertyChanged
{
    public BBoundryItemVM(BBoundryItem model)
    {
        Model = model;
    }

    public BBoundryItem Model { get; }

    public string Path => Model.Path;

    // Writes the model, so a rename is saved with the fence.
    public string Name
    {
        get => Model.Name;
        set
        {
            Model.Name = value;
            Raise(nameof(Name));
        }
    }

    public BitmapSource? Icon => IconService.GetIcon(Path);

    // Dims the tile when neither a file nor a folder is at the path.
    public bool IsMissing => !File.Exists(Path) && !Directory.Exists(Path);

    public void RefreshIcon()
    {
        IconService.Invalidate(Path);
        Raise(nameof(Icon));
        Raise(nameof(IsMissing));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
