/*
 * Holds a track's title, artist, duration text and file path, along with the Prev and Next links
 * Playlist uses to chain songs. The four-argument constructor is the one System.Text.Json uses
 * when deserializing, matching the keys Playlist.GetSongs writes.
 */
using System.Text.Json.Serialization;

namespace ZalvoRix;

public class Song
{
    public Song? Prev { get; set; }

    public Song? Next { get; set; }

    public string? Titolo { get; set; }

    public string? Artista { get; set; }
    public string? Durata { get; set; }
    public string Percorso { get; set; }

    [JsonConstructor]
    public Song(string Titolo, string Artista, string Durata, string Percorso)
    {
        this.Titolo = Titolo;
        this.Artista = Artista;
        this.Durata = Durata;
        this.Percorso = Percorso;
    }

    /// <summary>
    /// Leaves Percorso null despite its non-nullable type.
    /// </summary>
    public Song(string titolo)
    {
        Titolo = titolo;
        Artista = "";
        Durata = "00:00";
    }

    public string[] GetInfo()
    {
        return [Titolo, Artista, Durata, Percorso];
    }
}
