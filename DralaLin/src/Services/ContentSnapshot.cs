/*
 * Caches a value read from a file and reads again when the file's last write time or length
 * changes. ReadOrDefault deserializes JSON and turns any failure into the fallback value.
 */
using System;
using System.IO;
using System.Text.Json;
namespace DralaLin.Services;
/// <summary>Reads the file once, and again only when it changed on disk.</summary>
internal sealed class ContentSnapshot<T>(string path,Func<T> read) where T:class
{
    /// <summary>
    /// Get runs under this lock, so concurrent callers trigger at most one read at a time.
    /// </summary>
    readonly object sync = new();
    (DateTime written,long bytes)? previous;
    T? value;
    public T Get()
    {
        lock(sync)
        {
            FileInfo file=new(path);
            (DateTime written,long bytes)seen;
            // A missing or unreadable file gets the stamp (MinValue,-1), so the cached value stays
            // until the file appears or changes.
            try{seen=file.Exists?(file.LastWriteTimeUtc,file.Length):(DateTime.MinValue,-1);}
            catch(IOException){seen=(DateTime.MinValue,-1);}
            catch(UnauthorizedAccessException){seen=(DateTime.MinValue,-1);}
            // A null result is not cached, so read runs again on the next call.
            if(value is not null&&previous is {} was&&was==seen)return value;
            value=read();
            previous=seen;
            return value;
        }
    }
    public static T ReadOrDefault(string filename,JsonSerializerOptions options,Func<T> fallback)
    {
        // Malformed JSON, IO errors, denied access and a JSON null all return fallback().
        try{using var source=File.OpenRead(filename);return JsonSerializer.Deserialize<T>(source,options)??fallback();}
        catch(JsonException){return fallback();}
        catch(IOException){return fallback();}
        catch(UnauthorizedAccessException){return fallback();}
    }
}
