/*
 * Builds a terminal music player window with a playlist column on the left, a track list with a
 * play button in the centre, and volume, progress and transport controls on the right, each view
 * placed relative to another. Opening a file or picking a list entry goes through
 * RiproduciBranoSalvato, which reads the tags, opens a decoder stream and a playback device, and
 * starts a SoundPlayer; that player's end event then advances along the playlist or stops. Two
 * timers drive the random-text panel and the progress bar while audio plays, and the play, pause
 * and stop paths switch them together with the inRiproduzione flag. The Playlist object and the
 * ObservableCollection of titles are changed together so the list view mirrors the playlist.
 * Playlists are saved to, and loaded from, a JSON object holding a name and a song array.
 */
using SoundFlow.Backends.MiniAudio;
using SoundFlow.Codecs.FFMpeg;
using SoundFlow.Abstracts.Devices;
using SoundFlow.Components;
using SoundFlow.Structs;
using SoundFlow.Providers;
using System;
using System.Linq;
using SoundFlow.Enums;
using System.Collections.ObjectModel;
using Terminal.Gui.App;
using Terminal.Gui.Drawing;
using Terminal.Gui.Views;
using Terminal.Gui.ViewBase;
using ZalvoRix;

/// <summary>
/// Window that owns all playback state; one SoundPlayer and one output device are live at a time,
/// and both are replaced on each new track.
/// </summary>
class TUICloudWindow : Window { 

    // LISTE
    Playlist ScalettaMusicale = new Playlist();
    /// <summary>
    /// Titles shown by lstListaBrani; the list selection indexes this collection, and adding,
    /// removing, swapping, shuffling, creating or loading changes it together with
    /// ScalettaMusicale.
    /// </summary>
    ObservableCollection<string> ScalettaAttuale = new ObservableCollection<string>();

    // ------------------------------------------------------- CONTROLLI ---------------------------------- //
    //bottoni
    bool inRiproduzione = false;
    /// <summary>
    /// Shows the current title; several handlers rewrite it after StopRiproduzione may have reset
    /// the title.
    /// </summary>
    View lblTitoloCanzone;
    View lblTitoloPlaylist;
    /// <summary>
    /// Disabled until a track has played or a playlist is loaded, and disabled again when the list
    /// empties or a new playlist is created.
    /// </summary>
    Button btnRiproduciBrano;
    ListView lstListaBrani;
    /// <summary>
    /// Not added in the constructor: Add shows it on pause, and Remove hides it on play, stop and
    /// each new track.
    /// </summary>
    View lblInPausa;
    /// <summary>
    /// Built once and reused by GeneraErrore for every error message.
    /// </summary>
    Dialog dlbErrore;

    // lettori audio
    SoundPlayer? player = null;
    /// <summary>
    /// Opened once per track and handed to the StreamDataProvider that decodes it.
    /// </summary>
    FileStream? fileStream = null;
    StreamDataProvider? audioProvider = null;
    /// <summary>
    /// The single engine: codecs are registered on it in the constructor, and every playback device
    /// and player is created from it.
    /// </summary>
    MiniAudioEngine engine = new MiniAudioEngine();
    MyFilepathParser FilePathParser = new MyFilepathParser();
    /// <summary>
    /// Disposed before each new track's device is created, so only one device is open.
    /// </summary>
    AudioPlaybackDevice? outputDevice = null;

    // progress bar
    ProgressBar pgbAvanzamentoMusica;

    // timer e label
    string _tempoRiproduzione = "00:00";
    /// <summary>
    /// Kept between tracks: AvviaRiproduzione applies it to each new player, so the chosen volume
    /// survives track changes. It moves between 0 and about 1 in 0.05 steps.
    /// </summary>
    float _audioVolume = 1f;
    /// <summary>
    /// Repaints the random-text panel four times a second while audio plays.
    /// </summary>
    System.Timers.Timer tmrRandom = new System.Timers.Timer(250) { AutoReset = true };
    /// <summary>
    /// Refreshes the progress bar once a second while audio plays.
    /// </summary>
    System.Timers.Timer tmrTempoDiFine = new System.Timers.Timer(1000) { AutoReset = true };
    View ghvGrafico;
    ProgressBar pgbVolumeLevel;
    /// <summary>
    /// Shown only while the current player loops; like lblInPausa it is added and removed on
    /// demand.
    /// </summary>
    View lblLooping;

    // STATI INTERNI
    string? _percorsoFile = null;
    /// <summary>
    /// Title of the current track; it is also the key that FindPlayNext, PlayNext and PlayPrev use
    /// to locate the current position, and it becomes "nessuna canzone" when a playing track is
    /// stopped.
    /// </summary>
    string _titoloCanzone = "nessuna canzone";
    string _titoloScaletta = "nuova scaletta";
    string _nomeArtista = "artista sconosciuto";
    /// <summary>
    /// Kept as "mm:ss" because AggiornaProgressbar splits it at ':' to get the total seconds.
    /// </summary>
    string _tempoDurata = "00:00";

    // swap
    bool swapInCorso = false;
    /// <summary>
    /// Row chosen on the first press of the swap button; it is read only on the second press, while
    /// swapInCorso is true.
    /// </summary>
    int posizioneSwap = -1;

    /// <summary>
    /// Builds the views, wires the handlers and adds the always-visible views; lblInPausa,
    /// lblLooping and dlbErrore are left out here and added only when they are needed.
    /// </summary>
    public TUICloudWindow()
    {
        Title = "ZalvoRix - Release v1.3.2 [ESC per chiudere]";
        BorderStyle = LineStyle.HeavyDashed;
        // MiniAudio decodes wav, mp3 and flac only; FFmpeg adds the rest, .m4a among them.
        engine.RegisterCodecFactory(new FFmpegCodecFactory());

        // Shared by the whole left column so its label and buttons have equal width.
        Dim percentualeBase = Dim.Percent(20, DimPercentMode.ContentSize);
        // Gap in rows between vertically stacked views.
        int distanzaMinimaVerticale = 1;
        
        // lbl -------------
        lblTitoloCanzone = new View
        {
            Text = _titoloCanzone,
            TextAlignment = Alignment.Start,
            BorderStyle = LineStyle.Heavy,
            X = Pos.Center() - Pos.Absolute(3),
            Y = Pos.Percent(20),
            Width = Dim.Percent(34, DimPercentMode.ContentSize),
            Height = Dim.Absolute(3)
        };

        // The left column stacks from here down: each button's Y is the previous view's bottom
        // plus the gap, so a button inserted into the column must be re-chained to the one below
        // it.
        lblTitoloPlaylist = new View
        {
            Text = _titoloScaletta,
            TextAlignment = Alignment.Center,
            BorderStyle = LineStyle.Heavy,
            X = Pos.Percent(6), 
            Y = Pos.Top(lblTitoloCanzone),
            Width = percentualeBase,
            Height = Dim.Absolute(3)
        };

        // list ---------------
        lstListaBrani = new ListView
        {
            Title = "Brani caricati",
            TextAlignment = Alignment.Start,
            BorderStyle = LineStyle.RoundedDashed,
            X = lblTitoloCanzone.X,
            Y = Pos.Bottom(lblTitoloCanzone) + distanzaMinimaVerticale,
            Width = lblTitoloCanzone.Width,
            Height = Dim.Absolute(16)
        };

        // Sits under the list and takes its width; it plays whatever row is selected.
        btnRiproduciBrano = new Button
        {
            Title = "Riproduci Brano Selezionato",
            TextAlignment = Alignment.Center,
            X = Pos.Left(lstListaBrani),
            Y = Pos.Bottom(lstListaBrani) + distanzaMinimaVerticale,
            Width = lstListaBrani.Width,
            Enabled = false
        };

        // btn ---------------
        Button btnApriFile = new Button
        {
            Title = "Apri Brano...",
            TextAlignment = Alignment.Center,
            X = Pos.Left(lblTitoloPlaylist),
            Y = Pos.Bottom(lblTitoloPlaylist) + Pos.Absolute(distanzaMinimaVerticale),
            Width = percentualeBase
        };

        Button btnRimuoviBraniIndividuali = new Button
        {
            Title = "Rimuovi Brano",
            TextAlignment = Alignment.Center,
            X = Pos.Left(lblTitoloPlaylist),
            Y = Pos.Bottom(btnApriFile) + Pos.Absolute(distanzaMinimaVerticale),
            Width = percentualeBase
        };

        Button btnNuovaScaletta = new Button
        {
            Title = "Crea Nuova Scaletta",
            TextAlignment = Alignment.Center,
            X = Pos.Left(lblTitoloPlaylist),
            Y = Pos.Bottom(btnRimuoviBraniIndividuali) + Pos.Absolute(distanzaMinimaVerticale),
            Width = percentualeBase
        };

        Button btnSalvaScaletta = new Button
        {
            Title = "Salva Scaletta...",
            TextAlignment = Alignment.Center,
            X = Pos.Left(lblTitoloPlaylist),
            Y = Pos.Bottom(btnNuovaScaletta) + Pos.Absolute(distanzaMinimaVerticale),
            Width = percentualeBase
        };

        Button btnApriScalettaEsistente = new Button
        {
            Title = "Apri Scaletta...",
            TextAlignment = Alignment.Center,
            X = Pos.Left(lblTitoloPlaylist),
            Y = Pos.Bottom(btnSalvaScaletta) + Pos.Absolute(distanzaMinimaVerticale),
            Width = percentualeBase
        };

        Button btnSwapBrani = new Button
        {
            Title = "Swap 2 Brani",
            TextAlignment = Alignment.Center,
            X = Pos.Left(lblTitoloPlaylist),
            Y = Pos.Bottom(btnApriScalettaEsistente) + Pos.Absolute(distanzaMinimaVerticale),
            Width = percentualeBase
        };

        Button btnDiminuisciVolume = new Button
        {
            Title = "🔈-",
            TextAlignment = Alignment.Center,
            X = Pos.Percent(68),
            Y = Pos.Top(lblTitoloCanzone) + distanzaMinimaVerticale,
            
        };

        // Fraction mirrors _audioVolume, so the bar starts full at 1.
        pgbVolumeLevel = new ProgressBar
        {
            Title = "Audio",
            BorderStyle = LineStyle.RoundedDashed,
            X = Pos.Right(btnDiminuisciVolume),
            Y = Pos.Top(lblTitoloCanzone),
            Width = Dim.Absolute(20),
            Height = Dim.Absolute(3),
            Fraction = _audioVolume
        };

        Button btnAumentaVolume = new Button
        {
            Title = "🔊+",
            TextAlignment = Alignment.Center,
            X = Pos.Right(pgbVolumeLevel),
            Y = Pos.Top(btnDiminuisciVolume)
        };

        // area generazione casuale per grafica
        ghvGrafico = new View
        {
            Title = "Generazione audio",
            Text = "",
            BorderStyle = LineStyle.RoundedDashed,
            X = Pos.Percent(68),
            Y = Pos.Bottom(pgbVolumeLevel) + distanzaMinimaVerticale,
            Width = Dim.Absolute(36),
            Height = Dim.Absolute(13)
        };

        // Its title carries "elapsed - total"; AggiornaProgressbar, RiproduciBranoSalvato and
        // StopRiproduzione rewrite it.
        pgbAvanzamentoMusica = new ProgressBar
        {
            Title = (_tempoRiproduzione + " - " + _tempoDurata),
            BorderStyle = LineStyle.RoundedDashed,
            X = Pos.Left(ghvGrafico),
            Y = Pos.Bottom(ghvGrafico),
            Width = ghvGrafico.Width,
            Height = Dim.Absolute(3),
            Fraction = 0
        };

        Button btnShuffle = new Button
        {
            Title = "🔀",
            X = Pos.Left(pgbAvanzamentoMusica),
            Y = Pos.Bottom(pgbAvanzamentoMusica) + Pos.Absolute(distanzaMinimaVerticale),
        };

        Button btnPrev = new Button
        {
            Title = "⏮",
            X = 1 + Pos.Right(btnShuffle),
            Y = Pos.Bottom(pgbAvanzamentoMusica) + Pos.Absolute(distanzaMinimaVerticale),
        };

        Button btnPlay = new Button
        {
            Title = "⏯",
            X = 1+ Pos.Right(btnPrev),
            Y = Pos.Bottom(pgbAvanzamentoMusica) + Pos.Absolute(distanzaMinimaVerticale),
        };

        // Placed under the play button rather than in the row, which leaves shuffle, previous,
        // play, next and loop side by side.
        Button btnStop = new Button
        {
            Title = "⏹",
            X = Pos.Left(btnPlay),
            Y = Pos.Bottom(btnPlay),
        };

        Button btnNext = new Button
        {
            Title = "⏭",
            X = 1+ Pos.Right(btnPlay),
            Y = Pos.Bottom(pgbAvanzamentoMusica) + Pos.Absolute(distanzaMinimaVerticale),
        };

        Button btnLoop = new Button
        {
            Title = "⮔",
            X = 1 + Pos.Right(btnNext),
            Y = Pos.Bottom(pgbAvanzamentoMusica) + Pos.Absolute(distanzaMinimaVerticale),
        };

        // Sits left of the stop button, in the row below the transport buttons.
        lblInPausa = new View
        {
            Text = "IN PAUSA",
            TextAlignment = Alignment.Center,
            BorderStyle = LineStyle.Heavy,
            X = Pos.Left(btnShuffle),
            Y = Pos.Top(btnStop),
            Width = 12,
            Height = 3,
        };

        lblLooping = new View
        {
            Text = "LOOP ATTIVO",
            BorderStyle = LineStyle.Heavy,
            X = Pos.Right(btnStop) + Pos.Absolute(1),
            Y = Pos.Top(btnStop),
            Width = Dim.Absolute(13),
            Height = Dim.Absolute(3)
        };

        // componenti UI extra (no sempre visibili)
        dlbErrore = new Dialog
        {
            Title = "Errore",
            BorderStyle = LineStyle.HeavyDashed,
            X = Pos.Center(),
            Y = Pos.Center(),
            Width = Dim.Absolute(36),
            Height = Dim.Absolute(12)
        };
        // The dialog has one button, so its Result only tells whether that button was pressed.
        dlbErrore.AddButton(new Button { Text = "Ok" });

        // bind
        // The timers tick on thread-pool threads; the views are changed on the UI loop, and a tick
        // that reaches it after a pause or a stop is dropped.
        tmrRandom.Elapsed += (x, a) => App?.Invoke(() => { if (tmrRandom.Enabled) AggiornaGrafico(); });
        tmrTempoDiFine.Elapsed += (x, a) => App?.Invoke(() => { if (tmrTempoDiFine.Enabled) AggiornaProgressbar(); });

        // Apertura File: .mp3 .wav .m4a
        btnApriFile.Accepting += (x, a) => ApriFileEAggiungiAScaletta();

        // Rimozione di un brano dalle liste selezionato
        btnRimuoviBraniIndividuali.Accepting += (x, a) =>
        {
            // Value is null when no row is selected; then nothing is removed.
            if (lstListaBrani.Value.HasValue)
            {
                RimuoviBrano(lstListaBrani.Value.Value);
            }
        };

        // Creazione nuova scaletta
        btnNuovaScaletta.Accepting += (x, a) => CreaScaletta();

        // Salvataggio scaletta corrente
        btnSalvaScaletta.Accepting += (x, a) => SalvaScaletta();

        // Apertura scaletta esistente
        btnApriScalettaEsistente.Accepting += (x, a) => ApriScaletta();

        // Swap 2 canzoni di posizione nella lista
        btnSwapBrani.Accepting += (x, a) => SwapDueBrani();

        // Avanti
        btnNext.Accepting += (x, a) => PlayVocePlaylistSuccessiva();

        // Dietro
        btnPrev.Accepting += (x, a) => PlayVocePlaylistPrecedente();

        // Randomizza la playlist
        btnShuffle.Accepting += (x, a) =>
        {
            // Shuffle returns a Playlist that AggiornaListaBrani makes current; the title
            // collection is refilled in place rather than replaced.
            Playlist playlistRandom = ScalettaMusicale.Shuffle();
            AggiornaListaBrani(playlistRandom);
        };

        // Play/Pause
        btnPlay.Accepting += (x, a) =>
        {
            // The button resumes when nothing is playing and pauses while audio plays.
            if (!inRiproduzione)
            {
                // With no player, AvviaRiproduzione does nothing, yet the pause label is still
                // removed.
                AvviaRiproduzione();
                Remove(lblInPausa);
            }
            else
            {
                PausaRiproduzione();
                Add(lblInPausa);
            }
        };

        // Stop
        btnStop.Accepting += (x, a) =>
        {
            StopRiproduzione();
            // Runs after the stop, so the label shows "nessuna canzone" when a playing track was
            // stopped, and keeps the title when a paused one was.
            lblTitoloCanzone.Text = _titoloCanzone;
            // With the field cleared, the play button does nothing until a new track loads, and
            // RiproduciBranoSalvato skips its own stop.
            this.player = null;
        };

         // Play per brano selezionato
        btnRiproduciBrano.Accepting += (x, a) =>
        {
            if (lstListaBrani.Value.HasValue)
            {
                // stoppo
                StopRiproduzione();

                // The title at the selected row is the lookup key: FindSongByName maps it back to
                // the Song that holds the file path.
                string brano = ScalettaAttuale[lstListaBrani.Value.Value];

                // Set first so the label shows the list name at once; RiproduciBranoSalvato then
                // replaces it with the tag title or the trimmed file name.
                _titoloCanzone = brano;
                Song? songLetta = ScalettaMusicale.FindSongByName(brano);

                // aggiorno a mano il titolo canzone
                lblTitoloCanzone.Text = _titoloCanzone;

                // carico la nuova canzone dalla lista
                RiproduciBranoSalvato(songLetta.Percorso);
            }
        };

        // Loop
        btnLoop.Accepting += (x, a) =>
        {
            ImpostaLoop();
        };

        // Diminuisci volume
        btnDiminuisciVolume.Accepting += (x, a) =>
        {
            AbbassaVolume();
        };

        // Aumenta volume
        btnAumentaVolume.Accepting += (x, a) =>
        {
            AlzaVolume();
        };

        // Only these views are in the window at start; the on-demand labels and the error dialog
        // join later.
        this.Add(lblTitoloCanzone, lblTitoloPlaylist);
        this.Add(btnApriFile);
        this.Add(btnRimuoviBraniIndividuali);
        this.Add(btnNuovaScaletta);
        this.Add(btnSalvaScaletta);
        this.Add(btnApriScalettaEsistente);
        this.Add(btnSwapBrani);
        this.Add(lstListaBrani);
        this.Add(btnRiproduciBrano);
        this.Add(btnDiminuisciVolume);
        this.Add(pgbVolumeLevel);
        this.Add(btnAumentaVolume);
        this.Add(ghvGrafico);
        this.Add(pgbAvanzamentoMusica);
        this.Add(btnShuffle);
        this.Add(btnPrev);
        this.Add(btnPlay);
        this.Add(btnStop);
        this.Add(btnNext);
        this.Add(btnLoop);
    }

    // ---------------------------------------- FUNZIONI DI BASE -------------------- //
    //apertura del client
    void ApriFileEAggiungiAScaletta()
    {
        // Lets the user pick one file, plays it, and only when playback starts adds it to both
        // lists.
        var openDialog = new OpenDialog
        {
            Title = "Apri un file multimediale...",
            X = Pos.Center(),
            Y = Pos.Center()
        };
        openDialog.OpenMode = OpenMode.File;
        openDialog.AllowsMultipleSelection = false;

        // Runs modally; the code below executes only after the dialog closes.
        App.Run(openDialog);

        if (openDialog.FilePaths.Count > 0)
        {
            _percorsoFile = openDialog.FilePaths[0];
            // A path typed in the dialog may name no file, or a file that is not audio: it joins no list.
            if (!RiproduciBranoSalvato(_percorsoFile)) return;
            // The Song is built from fields that RiproduciBranoSalvato has just filled from the
            // file's tags, so the track must be played before it is added.
            ScalettaMusicale.AddSong(new Song(_titoloCanzone, _nomeArtista, _tempoDurata, _percorsoFile!));
            ScalettaAttuale.Add(_titoloCanzone);
            lstListaBrani.SetSource(ScalettaAttuale);
        }
    }

    /// <summary>
    /// Drops the row from the titles and the matching entry from the playlist; playback is not
    /// touched, so a track that is playing keeps going after its row is gone.
    /// </summary>
    void RimuoviBrano(int pos)
    {
        ScalettaAttuale.RemoveAt(pos);
        ScalettaMusicale.RemoveSongAt(pos + 1);
        lstListaBrani.SetSource(ScalettaAttuale);
        // Only an empty list disables the play-selected button.
        if (ScalettaAttuale.Count == 0)
        {
            btnRiproduciBrano.Enabled = false;
        }
    }

    /// <summary>
    /// Returns false, after showing an error, when the path is missing or TagLib cannot read the
    /// file, and true once the new player is running. ApriFileEAggiungiAScaletta uses the result;
    /// next, previous and play-selected ignore it.
    /// </summary>
    bool RiproduciBranoSalvato(string percorso)
    {
        // A separate flag for each call, captured by this call's PlaybackEnded handler, so each
        // player has its own guard.
        bool giastop = false;
        //se c'è già un player, in play o in pausa, lo fermo prima di far partire il nuovo
        if (this.player is not null)
        {
            StopRiproduzione();
        }
        // A track moved or deleted since it joined the list is not played. The stop above comes
        // first, so no timer keeps the UI loop busy while the error dialog waits for its Ok.
        if (!File.Exists(percorso))
        {
            GeneraErrore("Errore: brano non trovato in " + percorso);
            return false;
        }

        TagLib.File audioFile;
        try
        {
            // TagLib identifies the format here, so a non-audio file fails before any stream or
            // device is opened.
            audioFile = TagLib.File.Create(percorso);
        }
        catch (Exception e) when (e is TagLib.UnsupportedFormatException or TagLib.CorruptFileException)
        {
            GeneraErrore("Errore: il file scelto non è un brano .mp3, .wav o .m4a.");
            return false;
        }

        // Opened only after TagLib has accepted the file; the stream stays with the provider after
        // audioFile is disposed.
        this.fileStream = File.OpenRead(percorso);

        // Inside this block the tags set the duration, artist and title. The duration keeps the
        // whole total minutes and the seconds part: 3 min 7.8 s gives "03:07", and 75 min 2 s
        // gives "75:02".
        using (audioFile)
        {
            // The decoder is asked for float samples at the file's own channels and rate, as the
            // player mixes floats whatever the file holds.
            this.audioProvider = new StreamDataProvider(engine, new AudioFormat { Format = SampleFormat.F32, Channels = audioFile.Properties.AudioChannels, SampleRate = audioFile.Properties.AudioSampleRate }, fileStream);

            // trimmo minuti secondi durata
            this._tempoDurata = $"{((int)audioFile.Properties.Duration.TotalMinutes).ToString("D2")}:{audioFile.Properties.Duration.Seconds.ToString("D2")}";

            // setto artista e titolo
            this._nomeArtista = audioFile.Tag.FirstPerformer;
            // Without a title tag, the trimmed file name serves as the title.
            if (String.IsNullOrEmpty(audioFile.Tag.Title))
            {
                this._titoloCanzone = FilePathParser.TrimmaPercorsoFile(percorso);
            }
            else
            {
                this._titoloCanzone = audioFile.Tag.Title;
            }

            // apro un device audio e gli do un formato dipendente dalla freq del brano in corso,
            // con i suoi canali (FFmpeg non li converte), dopo aver chiuso quello del brano precedente
            this.outputDevice?.Dispose();
            // 44100, 48000 and 96000 Hz map to preset formats; any other rate, for example 22050
            // Hz, uses the Cd preset with the file's own rate. Each branch keeps the file's
            // channel count.
            if (audioFile.Properties.AudioSampleRate == 44100)
            {
                // FirstOrDefault picks the playback device flagged as the system default.
                this.outputDevice = engine.InitializePlaybackDevice(engine.PlaybackDevices.FirstOrDefault(x => x.IsDefault), AudioFormat.Cd with { Channels = audioFile.Properties.AudioChannels });
            }
            else if (audioFile.Properties.AudioSampleRate == 48000)
            {
                this.outputDevice = engine.InitializePlaybackDevice(engine.PlaybackDevices.FirstOrDefault(x => x.IsDefault), AudioFormat.Dvd with { Channels = audioFile.Properties.AudioChannels });
            }
            else if (audioFile.Properties.AudioSampleRate == 96000)
            {
                this.outputDevice = engine.InitializePlaybackDevice(engine.PlaybackDevices.FirstOrDefault(x => x.IsDefault), AudioFormat.Studio with { Channels = audioFile.Properties.AudioChannels });
            }
            else
            {
                this.outputDevice = engine.InitializePlaybackDevice(engine.PlaybackDevices.FirstOrDefault(x => x.IsDefault), AudioFormat.Cd with { Channels = audioFile.Properties.AudioChannels, SampleRate = audioFile.Properties.AudioSampleRate });
            }

            // The device is started before the player is attached to its mixer.
            outputDevice.Start();

            // sistemo label a song attuale
            lblTitoloCanzone.Text = _titoloCanzone;
            // The elapsed part restarts at "00:00" with the new track's duration.
            pgbAvanzamentoMusica.Title = "00:00" + " - " + _tempoDurata;

            // creo player con format da device e il provider
            this.player = new SoundPlayer(this.engine, this.outputDevice.Format, this.audioProvider);

            // aggiungo il player al master mixer, mi evito di crearlo e gestirlo a mano
            this.outputDevice.MasterMixer.AddComponent(this.player);

            // avvio la riproduzione
            AvviaRiproduzione();

            // rendo player utilizzabile
            btnRiproduciBrano.Enabled = true;
            // A new track starts with both the pause and the loop labels hidden.
            Remove(lblInPausa);
            Remove(lblLooping);
        }

        // Aspetto la fine della traccia e poi la distruggo
        player.PlaybackEnded += delegate
        {
            // PlaybackEnded comes on the audio thread, which cannot close its own device: the end
            // is handled on the UI loop. It can be raised more than once. The flag set inside
            // RecuperaFinePlayer stops repeated advancing.
            App?.Invoke(() =>
            {
                if (!giastop)
                {
                    // The captured flag is passed by ref, so when RecuperaFinePlayer sets it, this
                    // track's end counts as handled.
                    RecuperaFinePlayer(ref giastop);
                }
            });
        };

        return true;
    }

    /// <summary>
    /// With looping off, it waits 200 ms and then moves to the track after the current title if the
    /// playlist has one, and stops otherwise; with looping on, it only resets the progress display
    /// and leaves the player running.
    /// </summary>
    void RecuperaFinePlayer(ref bool stop)
    {
        // serve per tracciare se è stato già chiamato una volta il metodo
        stop = true;

        if (this.player is not null)
        {
            if (!this.player.IsLooping)
            {
                // Blocks the UI loop for 200 ms before the next track is loaded.
                Task.Delay(200).Wait();
                if(ScalettaMusicale.FindPlayNext(_titoloCanzone))
                {
                    // PlayVocePlaylistSuccessiva repeats the FindPlayNext check before loading.
                    PlayVocePlaylistSuccessiva();
                }
                else
                {
                    StopRiproduzione();
                }
                return;
            }
            // handler evolutivo se loop, intanto non faccio interagire nulla
            this._tempoRiproduzione = "0";
            this.pgbAvanzamentoMusica.Fraction = 0;
        }
    }

    void PlayVocePlaylistSuccessiva()
    {
        //controllo se ho una canzone successiva e se ce l'ho la apro
        if (ScalettaMusicale.FindPlayNext(_titoloCanzone))
        {
            // PlayNext(_titoloCanzone) is evaluated before RiproduciBranoSalvato runs, so the
            // lookup uses the current title before the stop inside can reset it. At the last track
            // nothing happens.
            RiproduciBranoSalvato(ScalettaMusicale.PlayNext(_titoloCanzone));
        }
    }

    void PlayVocePlaylistPrecedente()
    {
        //controllo se ho una canzone precedente e se ce l'ho la apro
         if (ScalettaMusicale.FindPlayPrev(_titoloCanzone))
        {
            // Same order as the next-track case: the previous path is found from the current title
            // before the stop. At the first track nothing happens.
            RiproduciBranoSalvato(ScalettaMusicale.PlayPrev(_titoloCanzone));
        }
    }

    // ---------------------------------------- CONTROLLI PLAY OF -------------------- //
    // controlli player
    void AvviaRiproduzione() // in pratica è Resume
    {
        // The only place that sets inRiproduzione to true, always together with both timers.
        if (this.player is not null)
        {
            // Reapplied at each start, so a fresh player takes the saved volume.
            player.Volume = this._audioVolume;
            player.Play();
            lblTitoloCanzone.Text = this._titoloCanzone;
            this.inRiproduzione = true;
            this.tmrRandom.Enabled = true;
            this.tmrTempoDiFine.Enabled = true;
        }
    }

    void PausaRiproduzione()
    {
        if (this.player is not null)
        {
            // Timers go off so no progress or graphic update runs while paused; ticks already
            // queued are dropped by the Enabled check in their handlers.
            player.Pause();
            this.inRiproduzione = false;
            this.tmrRandom.Enabled = false;
            this.tmrTempoDiFine.Enabled = false;
        }

    }

    void StopRiproduzione()
    {
        // distruzione player
        if (this.player is not null)
        {
            // After this method the field still refers to the disposed player; the stop button
            // clears it, and RiproduciBranoSalvato replaces it.
            player.Enabled = false;
            player.Dispose();
            // Only a stop during playback clears the title; a paused track keeps its title, and
            // with it the key that the next and previous lookups use.
            if (inRiproduzione)
            {
                lblTitoloCanzone.Text = _titoloCanzone = "nessuna canzone";
            }
            inRiproduzione = false;
            player.IsLooping = false;
            this.tmrRandom.Enabled = false;
            this.tmrTempoDiFine.Enabled = false;
            this.ghvGrafico.Text = "";
            // Resets the progress title and bar to their empty state.
            this.pgbAvanzamentoMusica.Title = "00:00" + " - " + "00:00";
            this.pgbAvanzamentoMusica.Fraction = 0;
            Remove(lblInPausa);
            Remove(lblLooping);
        }
    }

    /// <summary>
    /// Steps up by 0.05 while below 1, for example from 0.95 to 1.0; it needs a player, so volume
    /// can't change before the first track.
    /// </summary>
    void AlzaVolume()
    {
        if (this.player is not null && this._audioVolume < 1f)
        {
            this._audioVolume += 0.05f;
            player.Volume = this._audioVolume;
            this.pgbVolumeLevel.Fraction = this._audioVolume;
        }
    }

    void AbbassaVolume()
    {
        // Above about 0.05 it steps down; at or under that it snaps to 0, for example 0.1, then
        // 0.05, then 0.
        if (this.player is not null && this._audioVolume > 0.05f)
        {
            this._audioVolume -= 0.05f;
            player.Volume = this._audioVolume;
            this.pgbVolumeLevel.Fraction = this._audioVolume;
        }
        else if (this.player is not null)
        {
            this._audioVolume = 0;
            player.Volume = this._audioVolume;
            this.pgbVolumeLevel.Fraction = this._audioVolume;
        }
    }

    // loop canzone
    void ImpostaLoop()
    {
        // Toggles IsLooping on the current player and shows or hides lblLooping to match; a new
        // track or a stop hides the label again.
        if (player is not null)
        {
            if (!player.IsLooping)
            {
                player.IsLooping = true;
                Add(this.lblLooping);
            }
            else
            {
                player.IsLooping = false;
                Remove(this.lblLooping);
            }
        }
    }

    void SwapDueBrani()
    {
        //primo controllo, controllo se ho selezionato qualcosa
        if (this.lstListaBrani.SelectedItem < 0 || this.lstListaBrani.SelectedItem is null)
        {
            return;
        }

        // se entro qui dentro è perchè non ho ancora selezionato il primo brano
        if (!this.swapInCorso)
        {
            var dialog = new Dialog
            {
                Title = "Info",
                Text = "Primo brano selezionato. Riesegui il comando per selezionare il secondo.",
                BorderStyle = LineStyle.HeavyDashed,
                X = Pos.Center(),
                Y = Pos.Center(),
                Width = Dim.Absolute(36),
                Height = Dim.Absolute(12)
            };
            dialog.AddButton(new Button { Text = "Ok" });

            // The position is stored before the modal dialog runs, while the list still holds the
            // first selection.
            this.posizioneSwap = (int)this.lstListaBrani.SelectedItem;

            App.Run(dialog);

            // Set after the dialog closes; the next press performs the swap.
            this.swapInCorso = true;
        }
        // swap effetivo della posizione delle canzoni nella playlist
        else
        {
            int pos1 = this.posizioneSwap;
            // Picking the same row twice swaps it with itself.
            int pos2 = (int)this.lstListaBrani.SelectedItem;

            // The playlist and the titles swap at the same pair of indexes, so the row order keeps
            // matching the playlist.
            this.ScalettaMusicale.SwapSong(pos1, pos2);
            (ScalettaAttuale[pos1], ScalettaAttuale[pos2]) = (ScalettaAttuale[pos2], ScalettaAttuale[pos1]);

            // Clears the pending state, so the next press starts a new pair.
            this.swapInCorso = false;
        }
    }

    // ---------------------------------------- HANDLER EVENTI ON-DEMAND -------------------- //    
    // metodo per tracciare avanzamento barra musica in play
    void AggiornaProgressbar()
    {
        //aggiorno tempo di play e init delle var per comparazione tempi
        this._tempoRiproduzione = Math.Truncate(player.Time).ToString();

        // With _tempoDurata "03:07" the total is 187 s; at player.Time 93.6 the text is "93", the
        // fraction is 93/187 ≈ 0.497, and the title becomes "01:33 - 03:07".
        var minutiDurata = Convert.ToInt16(this._tempoDurata.Split(':')[0]);
        var secondiDurata = Convert.ToInt16(this._tempoDurata.Split(':')[1]);

        // calcolo e clamp percentuale
        float percentualeDelTemp = ( Convert.ToSingle(this._tempoRiproduzione) / (minutiDurata * 60 + secondiDurata));
        // Keeps Fraction between 0 and 1 when the played time runs past the duration, which was
        // rounded down from the tags.
        percentualeDelTemp = Math.Clamp(percentualeDelTemp, 0, 1);

        //calcolo tempo di riproduzione corrente
        int minutiTot = Convert.ToInt16(this._tempoRiproduzione) / 60;
        // The remaining seconds, the same as the played seconds modulo 60.
        int secondiTot = Convert.ToInt16(this._tempoRiproduzione) - (minutiTot * 60);

        // refresh cicli
        pgbAvanzamentoMusica.Fraction = percentualeDelTemp;
        pgbAvanzamentoMusica.Title = $"{minutiTot.ToString("D2")}:{secondiTot.ToString("D2")}" + " - " + $"{this._tempoDurata}";
    }

    // per aggiornare grafico
    void AggiornaGrafico()
    {
        // Called from the 250 ms timer tick on the UI loop.
        this.ghvGrafico.Text = GeneraStringaCasuale();
    }

    /// <summary>
    /// Makes nuovaPlaylist current and refills the titles from its DisplayList in place, so the
    /// same collection object stays bound to the list view.
    /// </summary>
    void AggiornaListaBrani(Playlist nuovaPlaylist)
    {
        string[] listaBrani = nuovaPlaylist.DisplayList();
        ScalettaMusicale = nuovaPlaylist;
        this.ScalettaAttuale.Clear();
        foreach (var brano in listaBrani)
        {
            this.ScalettaAttuale.Add(brano);
        }
    }

    // ---------------------------------------- CREAZIONE / SALVATAGGIO / APERTURA SCALETTA -------------------- //    
    //error handler
    void GeneraErrore(string testo)
    {
        var lblMessaggioErrore = new Label
        {
            Text = testo,
            Width = 24
        };
        this.dlbErrore.Add(lblMessaggioErrore);

        // Modal: it returns after the Ok button closes the dialog.
        App.Run(this.dlbErrore);
        // The dialog is reused, so its message goes with it and the next error shows alone.
        this.dlbErrore.Remove(lblMessaggioErrore);

        // When the dialog was closed with its button, it is also removed from the window.
        if (this.dlbErrore.Result.HasValue)
        {
            Remove(this.dlbErrore);
        }
    }

    // Scaletta ex novo
    void CreaScaletta()
    {
        // Asks for a name; on Ok with a non-empty name, it stops playback and replaces both lists
        // with empty ones under the new title.
        Dialog dialog = new()
        {
            Title = "Crea nuova scaletta...",
            BorderStyle = LineStyle.HeavyDashed,
            X = Pos.Center(),
            Y = Pos.Center()
        };
        dialog.AddButton(new Button { Title = "Cancel" });
        // Added second, so Ok has index 1, which is why the check below tests Result for 1; Cancel
        // leaves everything unchanged.
        dialog.AddButton(new Button { Title = "Ok" });

        var lblText = new Label
        {
            Text = "Inserire nome scaletta: ",
        };
        var txtTitoloScaletta = new TextField
        {
            Text = "",
            X = 1 + Pos.Right(lblText),
            Y = Pos.Top(lblText),
            Width = 16,
            Height = 2
        };

        dialog.Add(lblText, txtTitoloScaletta);

        App.Run(dialog);

        //se so run correttamente
        if (dialog.Result is 1)
        {
            if( String.IsNullOrEmpty(txtTitoloScaletta.Text) )
            {
                GeneraErrore("Nome playlist vuoto, per favore inserisci un nome.");
                return;
            }
            StopRiproduzione();
            this._titoloScaletta = txtTitoloScaletta.Text;
            this.lblTitoloPlaylist.Text = this._titoloScaletta;
            // New collection objects, so the list view is given the new source right after.
            this.ScalettaAttuale = new ObservableCollection<string>();
            this.ScalettaMusicale = new Playlist();
            this.lstListaBrani.SetSource(ScalettaAttuale);
            this.btnRiproduciBrano.Enabled = false;
        }
    }

    // Salva scaletta corrente in formato JSON
    void SalvaScaletta()
    {
        // Two modal steps: first a directory, then a file name; the file <name>.json is written in
        // that directory only after Ok with a non-empty name.
        SaveDialog saveDirDialog = new SaveDialog
        {
            Title = "Scegliere DIRECTORY dove salvare la scaletta:",
            X = Pos.Center(),
            Y = Pos.Center()
        };
        saveDirDialog.AllowsMultipleSelection = false;
        saveDirDialog.OpenMode = OpenMode.Directory;

        // sub dialog per il salvataggio
        Dialog dialog = new()
        {
            Title = "Assegna nome alla scaletta...",
            BorderStyle = LineStyle.HeavyDashed,
            X = Pos.Center(),
            Y = Pos.Center()
        };
        dialog.AddButton(new Button { Title = "Cancel" });
        // Ok again has index 1, so Result 1 means confirm.
        dialog.AddButton(new Button { Title = "Ok" });

        var lblFileDesc = new Label
        {
            Text = "Inserire nome del file: ",
        };
        var txtTitoloScaletta = new TextField
        {
            Text = "",
            X = 1 + Pos.Right(lblFileDesc),
            Y = Pos.Top(lblFileDesc),
            Width = 16,
            Height = 2
        };

        dialog.Add(lblFileDesc, txtTitoloScaletta);

        App.Run(saveDirDialog);

        // No directory chosen: nothing is saved.
        if (saveDirDialog.FileName is null)
        {
            return; // User cancelled
        }

        App.Run(dialog);

        if (dialog.Result is 1)
        {
            if ( String.IsNullOrEmpty(txtTitoloScaletta.Text) )
            {
                GeneraErrore("Nome playlist vuoto, per favore inserisci un nome.");
                return;
            }

            string directory = saveDirDialog.FileName;
            string nomeFile = txtTitoloScaletta.Text;

            // salviamo la playlist corrente
            var canzoni = ScalettaMusicale.GetSongs(); //Lista di oggetti JSON
    
            // An object with "NomeScaletta" set to the current playlist name, not the typed file
            // name, and "Canzoni" set to what GetSongs returns; ApriScaletta reads these two keys
            // back.
            var salvataggio = new System.Text.Json.Nodes.JsonObject
            {
                ["NomeScaletta"] = this._titoloScaletta,
                ["Canzoni"] = canzoni 
            };

            // Serializzazione 
            string testoDaSalvare = System.Text.Json.JsonSerializer.Serialize(salvataggio);
            
            // Scrittura su disco
            using (var writer = new StreamWriter(Path.Combine(directory, $"{nomeFile}.json")))
            {
                // A StreamWriter built from a path creates the file, or overwrites an existing one
                // of the same name.
                writer.Write(testoDaSalvare);
            }
        }
    }

    /// <summary>
    /// Builds the new playlist and titles in local objects and swaps them in only after every song
    /// has parsed, so a bad file leaves the open playlist in place.
    /// </summary>
    void ApriScaletta()
    {
        Playlist scalettaLetta = new Playlist();
        ObservableCollection<string> titoliLetti = new ObservableCollection<string>();

        var openDialog = new OpenDialog
        {
            Title = "Apri un file scaletta .json...",
            X = Pos.Center(),
            Y = Pos.Center()
        };
        openDialog.AllowsMultipleSelection = false;

        App.Run(openDialog);
        if (openDialog.FilePaths.Count > 0)
        {
            // Checks for ".json" anywhere in the path, not only at its end.
            if (!openDialog.FilePaths[0].Contains(".json"))
            {
                GeneraErrore("Errore: Il file aperto non è una scaletta valida. E' un file .json?");
                return;
            }
            string filePath = FilePathParser.ConvertiFilepath(openDialog.FilePaths[0]);
            string testoLetto = File.ReadAllText(filePath);

            // An empty file ends the load silently, with no error shown.
            if (String.IsNullOrEmpty(testoLetto))
            {
                return;
            }
            try
            {
                // sostituiamo la playlist corrente con quella aperta da file
                var scaletta = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonObject>(testoLetto);
            
                // settiamo nome playlist caricata
                this._titoloScaletta = scaletta["NomeScaletta"].ToString();

                // Recupero l'array delle canzoni
                var listaJsonCanzoni = scaletta["Canzoni"].AsArray();
                // Each node becomes a Song whose Titolo is the shown title, so row i matches the
                // i-th song added.
                foreach (var songNode in listaJsonCanzoni)
                {
                    // Deserializza ogni nodo (che ora è un oggetto con titolo, durata, percorso) in un Song
                    Song canzone = System.Text.Json.JsonSerializer.Deserialize<Song>(songNode);
                
                    scalettaLetta.AddSong(canzone);
                    titoliLetti.Add(canzone.Titolo);
                }
            }
            catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException or NullReferenceException)
            {
                // Not a playlist as SalvaScaletta writes it: the open one stays, under its own name.
                this._titoloScaletta = this.lblTitoloPlaylist.Text;
                GeneraErrore("Errore: Il file aperto non è una scaletta valida. E' un file .json?");
                return;
            }

            this.ScalettaAttuale = titoliLetti;
            this.ScalettaMusicale = scalettaLetta;
            this.lstListaBrani.SetSource(ScalettaAttuale);
            this.lblTitoloPlaylist.Text = this._titoloScaletta;
            // Enabled even when the loaded song array is empty.
            this.btnRiproduciBrano.Enabled = true;
        }
    }

    // cosetta visiva della finestra
    internal static string GeneraStringaCasuale()
    {
        // 63 characters: 26 upper-case letters, 26 lower-case letters, 10 digits and a space.
        string caratteri = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 ";
        // Fixed length of 468 characters on each refresh.
        char[] stringa = new char[468];
        // A new Random on each call, which tmrRandom makes every 250 ms.
        Random generatoreCasuale = new Random();

        for (int i = 0; i < stringa.Length; i++)
        {
            stringa[i] = caratteri[generatoreCasuale.Next(caratteri.Length)];
        }
        return new string(stringa);
    }

}
