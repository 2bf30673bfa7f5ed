/*
 * Keeps a pipe name in a small JSON file such as {"name":"TordeTraPipeK3Z9QA"}. SetPipeName reads
 * the current file, replaces name and overwrites the file with the serialized object.
 */
using System.Text.Json;

namespace TordeTra.Shared;

class StoragePipe
{
    public string? name { get; set; }
}

public class PipeStorage
{
    private readonly Logger _logger;
    private readonly string _path;

    public PipeStorage(string path, Logger logger)
    {
        _path = path;
        _logger = logger;
    }

    public void SetPipeName(string name)
    {
        StoragePipe storagePipe = ReadFile();
        storagePipe.name = name;
        WriteFile(storagePipe);
    }

    private void WriteFile(object json)
    {
        using (StreamWriter writer = File.CreateText(_path))
        {
            writer.WriteLine(JsonSerializer.Serialize(json));
        }
    }

    private StoragePipe ReadFile()
    {
        try
        {
            // A missing file is created holding {}, and the throw sends control to the catch, so
            // the caller gets an empty StoragePipe. Unreadable files and invalid JSON end there as
            // well.
            if (!File.Exists(_path))
            {
                using (StreamWriter writer = File.CreateText(_path))
                {
                    writer.WriteLine("{}");
                }

                throw new Exception("NoSuchFile");
            }

            string json = "";

            using (StreamReader reader = new StreamReader(_path))
            {
                string? currentLine;
                while ((currentLine = reader.ReadLine()) != null)
                {
                    json += currentLine;
                }
            }

            return JsonSerializer.Deserialize<StoragePipe>(json);
        }
        catch (Exception exception)
        {
            _logger.Debug(exception);
            return new StoragePipe();
        }
    }
}
