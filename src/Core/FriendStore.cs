/*
 * Holds the saved friends as a JSON list of FriendEntry values in one file, read on construction
 * and by Reload and rewritten whole after each Add or Remove. A file that exists but cannot be
 * read makes the store read-only, so changes are refused and the file is kept as it is until a
 * Reload succeeds. A failed write is undone in memory, which keeps the list equal to the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FusionFriends.Core;

public sealed class FriendStore
{
    private readonly string _file;
    private readonly List<FriendEntry> _entries = new();

    public FriendStore(string file) { _file = file; Reload(); }

    public IReadOnlyList<FriendEntry> Entries => _entries;
    public bool IsReadOnly { get; private set; }
    public string? LoadError { get; private set; }
    public string? LastError { get; private set; }

    public bool Reload()
    {
        _entries.Clear(); IsReadOnly = false; LoadError = null;
        try
        {
            // A missing file gives an empty, writable list, while a file holding the JSON literal
            // null counts as unreadable.
            if (File.Exists(_file)) _entries.AddRange(JsonSerializer.Deserialize<List<FriendEntry>>(File.ReadAllText(_file)) ?? throw new JsonException("The file holds no list."));
            return true;
        }
        catch (Exception ex)
        {
            IsReadOnly = true;
            LoadError = _file + " could not be read and was left as it is: " + ex.Message;
            return false;
        }
    }

    public bool Add(ulong platformId, string name, ulong localPlatformId)
    {
        if (!CanWrite()) return false;
        if (platformId == localPlatformId) { LastError = "This is your own account."; return false; }
        // An id that is already saved returns false with LastError left null by CanWrite, unlike
        // the refusals above it.
        if (_entries.Any(x => x.PlatformId == platformId)) return false;
        var entry = new FriendEntry(platformId, SanitizeName(name));
        _entries.Add(entry);
        if (Save()) return true;
        // Taking the entry back keeps memory equal to the file when the write fails.
        _entries.Remove(entry);
        return false;
    }

    public bool Remove(ulong platformId)
    {
        if (!CanWrite()) return false;
        var index = _entries.FindIndex(x => x.PlatformId == platformId);
        if (index < 0) return false;
        var entry = _entries[index];
        _entries.RemoveAt(index);
        if (Save()) return true;
        _entries.Insert(index, entry);
        return false;
    }

    public static string SanitizeName(string? name)
    {
        var text = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (text.Length > 32) text = text[..32];
        return text.Length == 0 ? "Player" : text;
    }

    private bool CanWrite()
    {
        LastError = IsReadOnly ? "The friend file is read-only until it is recovered. " + LoadError : null;
        return !IsReadOnly;
    }

    private bool Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(_entries));
            // The new text goes to a .tmp file first and is then moved over the old one, so a
            // write that fails part way leaves the old file whole.
            File.Move(_file + ".tmp", _file, true);
            return true;
        }
        catch (Exception ex)
        {
            LastError = "Could not write " + _file + ": " + ex.Message;
            return false;
        }
    }
}
