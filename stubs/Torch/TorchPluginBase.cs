// Stand-in for Torch's plugin base, settings file and view model: plain host work, no Torch code.
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Torch.API;
using Torch.API.Plugins;

namespace Torch;

public class TorchPluginBase : ITorchPlugin
{
    public ITorchBase Torch { get; private set; } = null!;
    // Torch sets this to the plugin's storage folder before Init.
    public string StoragePath { get; set; } = "";
    public virtual void Init(ITorchBase torch) => Torch = torch;
    public virtual void Update() { }
    public virtual void Dispose() { }
}

/// <summary>Keeps a view model in an XML file.</summary>
public sealed class Persistent<T> where T : ViewModel, new()
{
    private readonly string path;
    public T Data { get; }

    private Persistent(string path, T data) { this.path = path; Data = data; }

    public static Persistent<T> Load(string path, bool autoSave = true)
    {
        var data = new T();
        if (File.Exists(path))
        {
            using var stream = File.OpenRead(path);
            data = (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
        var persistent = new Persistent<T>(path, data);
        // A missing file is created with the defaults, so that the owner finds it to edit.
        if (!File.Exists(path)) persistent.Save();
        if (autoSave) data.PropertyChanged += (_, _) => persistent.Save();
        return persistent;
    }

    public void Save()
    {
        using var stream = File.Create(path);
        new XmlSerializer(typeof(T)).Serialize(stream, Data);
    }
}

public class ViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void SetValue<TValue>(ref TValue field, TValue value, [CallerMemberName] string? name = null)
    {
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
