/*
 * Tests the playlist's forward and backward neighbour links through appending, lookup by title,
 * removal, replacement, swapping and shuffling, and writes songs to JSON and reads them back.
 * After each edit the tests check both the display order and the links in both directions, because
 * one direction can go stale while the other still looks right.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalvoRix.Tests;

public class PlaylistTests
{
    /// <summary>
    /// Each song gets the path /m/&lt;title&gt;.mp3, so expected paths follow from titles alone:
    /// "B" gives /m/B.mp3.
    /// </summary>
    static Playlist Scaletta(params string[] titoli)
    {
        var scaletta = new Playlist();
        foreach (var titolo in titoli) scaletta.AddSong(new Song(titolo, "", "00:10", $"/m/{titolo}.mp3"));
        return scaletta;
    }

    [Fact]
    public void AddSong_KeepsOrderAndLinksNeighbours()
    {
        var scaletta = Scaletta("A", "B", "C");

        Assert.Equal(["A", "B", "C"], scaletta.DisplayList());
        // PlayNext and PlayPrev take a title and return the neighbour's path, approaching the
        // middle song from each end.
        Assert.Equal("/m/B.mp3", scaletta.PlayNext("A"));
        Assert.Equal("/m/B.mp3", scaletta.PlayPrev("C"));
    }

    [Fact]
    public void NextAndPrevious_DoNothingAtEitherEndOrForUnknownTitles()
    {
        var scaletta = Scaletta("A", "B");

        // At either end, and for unknown titles, the Find methods give false and the Play methods
        // give null.
        Assert.False(scaletta.FindPlayPrev("A"));
        Assert.Null(scaletta.PlayPrev("A"));
        Assert.False(scaletta.FindPlayNext("B"));
        Assert.Null(scaletta.PlayNext("B"));
        Assert.False(scaletta.FindPlayNext("nessuna canzone"));
        Assert.False(scaletta.FindPlayPrev("nessuna canzone"));
    }

    [Fact]
    public void RemoveSongAt_First_LeavesNoPreviousOnTheNewHead()
    {
        var scaletta = Scaletta("A", "B", "C");

        // RemoveSongAt counts from 1, so position 1 removes the head, A.
        scaletta.RemoveSongAt(1);

        Assert.Equal(["B", "C"], scaletta.DisplayList());
        Assert.False(scaletta.FindPlayPrev("B"));
        Assert.Null(scaletta.PlayPrev("B"));
    }

    [Fact]
    public void RemoveSongAt_MiddleAndLast_RelinkTheNeighbours()
    {
        var scaletta = Scaletta("A", "B", "C", "D");

        // Position 2 removes B, and A and C must then point at each other.
        scaletta.RemoveSongAt(2);
        Assert.Equal(["A", "C", "D"], scaletta.DisplayList());
        Assert.Equal("/m/C.mp3", scaletta.PlayNext("A"));
        Assert.Equal("/m/A.mp3", scaletta.PlayPrev("C"));

        // Position 3 is now the tail, D. Appending E afterwards shows that the tail moved back to
        // C.
        scaletta.RemoveSongAt(3);
        Assert.Equal(["A", "C"], scaletta.DisplayList());
        Assert.False(scaletta.FindPlayNext("C"));

        scaletta.AddSong(new Song("E", "", "00:10", "/m/E.mp3"));
        Assert.Equal("/m/E.mp3", scaletta.PlayNext("C"));
    }

    [Fact]
    public void RemoveSongAt_OnlySong_EmptiesTheListAndAcceptsNewSongs()
    {
        var scaletta = Scaletta("A");

        // The head must be cleared so that a later AddSong starts a fresh list.
        scaletta.RemoveSongAt(1);
        Assert.Empty(scaletta.DisplayList());
        Assert.Null(scaletta.GetHead());

        scaletta.AddSong(new Song("B", "", "00:10", "/m/B.mp3"));
        Assert.Equal(["B"], scaletta.DisplayList());
    }

    [Fact]
    public void RemoveLast_OnlySong_EmptiesTheList()
    {
        var scaletta = Scaletta("A");

        scaletta.RemoveLast();

        Assert.Empty(scaletta.DisplayList());
        Assert.Null(scaletta.GetHead());
    }

    [Fact]
    public void ReplaceSong_PutsTheNewSongInTheOldOnesPlace()
    {
        var scaletta = Scaletta("A", "B", "C");

        // The replacement takes over both neighbours. Replacing the head also shows the head
        // reference moves.
        scaletta.ReplaceSong(scaletta.FindSongByName("B")!, new Song("X", "", "00:10", "/m/X.mp3"));
        Assert.Equal(["A", "X", "C"], scaletta.DisplayList());
        Assert.Equal("/m/X.mp3", scaletta.PlayPrev("C"));
        Assert.Equal("/m/A.mp3", scaletta.PlayPrev("X"));

        scaletta.ReplaceSong(scaletta.GetHead()!, new Song("Y", "", "00:10", "/m/Y.mp3"));
        Assert.Equal(["Y", "X", "C"], scaletta.DisplayList());
        Assert.Equal("/m/Y.mp3", scaletta.PlayPrev("X"));
    }

    [Fact]
    public void SwapSong_ExchangesPlacesForDisplayAndNextPrevious()
    {
        var scaletta = Scaletta("A", "B", "C");

        // SwapSong counts from 0, unlike RemoveSongAt, so 0 and 2 swap A and C.
        scaletta.SwapSong(0, 2);

        Assert.Equal(["C", "B", "A"], scaletta.DisplayList());
        Assert.Equal("/m/B.mp3", scaletta.PlayNext("C"));
        Assert.Equal("/m/A.mp3", scaletta.PlayNext("B"));
        Assert.False(scaletta.FindPlayPrev("C"));
    }

    [Fact]
    public void Shuffle_KeepsTheSameSongsLinkedInTheNewOrder()
    {
        var titoli = Enumerable.Range(1, 20).Select(i => $"T{i}").ToArray();

        var mescolata = Scaletta(titoli).Shuffle();
        var ordine = mescolata.DisplayList();

        // Sorted titles show no song was lost or duplicated. No particular order is expected.
        Assert.Equal(titoli.Order(), ordine.Order());
        Assert.False(mescolata.FindPlayPrev(ordine[0]));
        Assert.False(mescolata.FindPlayNext(ordine[^1]));
        // With 20 titles, 19 adjacent pairs are checked in both directions.
        for (var i = 1; i < ordine.Length; i++)
        {
            Assert.Equal($"/m/{ordine[i]}.mp3", mescolata.PlayNext(ordine[i - 1]));
            Assert.Equal($"/m/{ordine[i - 1]}.mp3", mescolata.PlayPrev(ordine[i]));
        }
    }

    [Fact]
    public void SavedJson_ReadsBackIntoSongs()
    {
        var scaletta = new Playlist();
        scaletta.AddSong(new Song("Primo Brano", "Tester", "01:10", "/m/primo.mp3"));
        // The missing artist must come back as null rather than as an empty string.
        scaletta.AddSong(new Song("secondo.wav", null!, "00:10", "/m/secondo.wav"));

        var testo = JsonSerializer.Serialize(new JsonObject { ["NomeScaletta"] = "serata", ["Canzoni"] = scaletta.GetSongs() });
        var letta = JsonSerializer.Deserialize<JsonObject>(testo)!;

        Assert.Equal("serata", letta["NomeScaletta"]!.ToString());
        // Each array element becomes a Song again, so GetInfo compares title, artist, duration and
        // path in that order.
        var canzoni = letta["Canzoni"]!.AsArray().Select(nodo => JsonSerializer.Deserialize<Song>(nodo)!).ToArray();
        Assert.Equal(["Primo Brano", "Tester", "01:10", "/m/primo.mp3"], canzoni[0].GetInfo());
        Assert.Equal(["secondo.wav", null, "00:10", "/m/secondo.wav"], canzoni[1].GetInfo());
    }
}
