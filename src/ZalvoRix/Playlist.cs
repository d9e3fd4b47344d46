/*
 * Keeps songs in a doubly linked chain through each Song's Prev and Next, with head, tail and
 * Count updated by every add and remove. Lookups go by title and the first match wins; the
 * previous and next neighbours supply the Percorso of the track to play. RemoveSongAt counts
 * positions from 1 while SwapSong counts from 0. Shuffle relinks the same Song objects into a new
 * Playlist, rewriting their Prev and Next.
 */
using System.Text.Json.Nodes;

namespace ZalvoRix;

public class Playlist
{
    protected Song? head;
    protected Song? tail;

    protected int Count;

    public Playlist()
    {
        head = null;
        tail = null;
        Count = 0;
    }

    public Song? GetHead()
    {
        return head;
    }

    //AGGIUNTA CANZONI
    public void AddSong(Song song)
    {
        if (head == null) //sia head che tail hanno la stessa cosa 
        {
            head = song;
            tail = song;
        }
        else
        {
            tail!.Next = song;
            song.Prev = tail;
            tail = tail.Next;
        }

        Count++;
    }

    /// <summary>
    /// Links exactly as AddSong does; Shuffle builds its new list with this one.
    /// </summary>
    public void AddLast(Song song)
    {
        if (head == null)
        {
            head = song;
            tail = song;
        }
        else
        {
            tail!.Next = song;
            song.Prev = tail;
            tail = tail.Next;
        }

        Count++;
    }

    //RIMOZIONE CANZONI
    public void RemoveLast()
    {
        // With one song, Prev is null and the list is left empty.
        tail = tail!.Prev;
        if (tail != null) tail.Next = null;
        else head = null;
        Count--;
    }

    /// <summary>
    /// Unlinks only the first song whose Titolo equals title; when none matches, the list and Count
    /// stay as they were.
    /// </summary>
    public void RemoveSong(string title)
    {
        for (var tmp = head; tmp != null; tmp = tmp.Next)
            if (tmp.Titolo == title) //la canzone è stata trovata
            {
                if (tmp.Prev != null) tmp.Prev.Next = tmp.Next;
                else head = tmp.Next;

                if (tmp.Next != null) tmp.Next.Prev = tmp.Prev;
                else tail = tmp.Prev;

                Count--;
                return; //canzone rimossa
            }
    }

    public void RemoveSongAt(int posizione)
    {
        var curr = head;

        // posizione is 1-based, so zero or a negative value removes nothing.
        if (posizione <= 0) return;

        if (posizione == 1)
        {
            // The new head drops its Prev, which pointed at the removed node.
            head = head!.Next;
            if (head != null) head.Prev = null;
            Count--;
            return;
        }

        // Reached only with at least two songs, since a single song was handled as posizione 1
        // above.
        if (Count == posizione)
        {
            tail = tail!.Prev;
            tail!.Next = null;
            Count--;
            return;
        }

        // Walks posizione - 1 steps, so posizione 3 lands on the third song; it has both
        // neighbours because first and last were handled above, which needs posizione below Count.
        for (var i = 0; i < posizione - 1; i++) curr = curr!.Next;

        curr!.Prev!.Next = curr.Next;
        curr.Next!.Prev = curr.Prev;
        Count--;
    }

    //REPLACE TITOLI
    public void ReplaceSong(Song canzone1, Song canzone2)
    {
        // Compares node references: canzone1 must be linked in this list, canzone2 takes its place.
        var curr = head;

        if (head == canzone1)
        {
            head = canzone2;
        }
        else
        {
            while (curr!.Next != canzone1) curr = curr.Next;

            curr.Next = canzone2;
        }

        // canzone2 takes canzone1's neighbours, which leaves the list.
        canzone2.Next = canzone1.Next;
        canzone2.Prev = canzone1.Prev;
        // When canzone1 was the tail, canzone2 becomes the tail; Count stays the same because one
        // node replaces another.
        if (canzone2.Next != null) canzone2.Next.Prev = canzone2;
        else tail = canzone2;
    }

    //RICERCA TITOLI
    public Song? FindSongByName(string nome)
    {
        for (var curr = head; curr != null; curr = curr.Next)
            if (curr.Titolo == nome)
                return curr;

        return null;
    }

    public bool FindPlayPrev(string titolo)
    {
        // The first matching title decides.
        for (var curr = head; curr != null; curr = curr.Next)
            if (curr.Titolo == titolo)
                return curr.Prev != null;

        return false;
    }

    /// <summary>
    /// Returns the previous song's Percorso, or null when the title is missing or belongs to the
    /// first song; FindPlayPrev gives the same answer as a bool.
    /// </summary>
    public string? PlayPrev(string titolo)
    {
        for (var curr = head; curr != null; curr = curr.Next)
            if (curr.Titolo == titolo)
            {
                if (curr.Prev != null)
                    return curr.Prev.Percorso;
                return null;
            }


        return null;
    }

    public bool FindPlayNext(string titolo)
    {
        for (var curr = head; curr != null; curr = curr.Next)
            if (curr.Titolo == titolo)
                return curr.Next != null;

        return false;
    }

    /// <summary>
    /// Mirrors PlayPrev toward the tail: null for the last song or an unknown title.
    /// </summary>
    public string? PlayNext(string titolo)
    {
        for (var curr = head; curr != null; curr = curr.Next)
            if (curr.Titolo == titolo)
            {
                if (curr.Next != null)
                    return curr.Next.Percorso;
                return null;
            }

        return null; 
    }
    
    /// <summary>
    /// One object per song in list order with the Titolo, Artista, Durata and Percorso keys; the
    /// Prev and Next links are not written.
    /// </summary>
    public JsonArray GetSongs()
    {
        var jsonArray = new JsonArray();

        for (var curr = head;curr != null;curr = curr.Next)
        {
            jsonArray.Add(new JsonObject
            {
                ["Titolo"] = curr.Titolo,
                ["Artista"] = curr.Artista,
                ["Durata"] = curr.Durata,
                ["Percorso"] = curr.Percorso
            });
        }

        return jsonArray;
    }

    //SWAP
    public void SwapSong(int primaSong, int secondaSong)
    {
        if (primaSong == secondaSong) return;

        // Indexes count from 0 at head. Swapping the four data fields instead of relinking nodes
        // leaves head, tail and every link untouched.
        var curr = head;

        for (var i = 0; i < primaSong; i++) curr = curr!.Next;

        var primaCanzone = curr;

        curr = head;

        for (var i = 0; i < secondaSong; i++) curr = curr!.Next;

        var secondaCanzone = curr;

        (primaCanzone!.Titolo, secondaCanzone!.Titolo) = (secondaCanzone.Titolo, primaCanzone.Titolo);
        (primaCanzone.Artista, secondaCanzone.Artista) = (secondaCanzone.Artista, primaCanzone.Artista);
        (primaCanzone.Durata, secondaCanzone.Durata) = (secondaCanzone.Durata, primaCanzone.Durata);
        (primaCanzone.Percorso, secondaCanzone.Percorso) = (secondaCanzone.Percorso, primaCanzone.Percorso);
    }

    //SHUFFLE PLAYLIST
    public Playlist Shuffle()
    {
        // The array is filled by walking Count nodes from head, so Count must match the chain
        // length.
        var songs = new Song[Count];
        var curr = head;

        for (var i = 0; i < Count; i++)
        {
            songs[i] = curr!;
            curr = curr!.Next;
        }

        var random = new Random();

        // Fisher–Yates: each slot i from the end swaps with a random j in 0..i; with three songs,
        // i=2 picks j from 0..2 and then i=1 picks j from 0..1.
        for (var i = songs.Length - 1; i > 0; i--)
        {
            var j = random.Next(0, i + 1);
            (songs[i], songs[j]) = (songs[j], songs[i]);
        }

        var playlistShuffled = new Playlist();

        foreach (var canzone in songs)
        {
            // Old links are cleared so that no node keeps a neighbour from the old order; AddLast
            // never sets the new tail's Next, so this keeps it null.
            canzone.Next = null;
            canzone.Prev = null;
            playlistShuffled.AddLast(canzone);
        }

        return playlistShuffled;
    }

    public string[] DisplayList()
    {
        // The array is sized by Count and filled with titles in chain order.
        var titoliCanzoni = new string[Count];
        var curr = head;
        var i = 0;

        for (; curr != null; curr = curr.Next)
        {
            titoliCanzoni[i] = curr.Titolo!;
            i++;
        }

        return titoliCanzoni;
    }
}
