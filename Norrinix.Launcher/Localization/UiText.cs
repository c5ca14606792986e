/*
 * Holds the launcher's user-facing text as static getters and methods, most of which hand an
 * English text and an Italian text to Core.Lang.T and return whatever that call gives. Getters are
 * expression-bodied, so nothing is cached: every read builds its arguments again and calls
 * Core.Lang.T again. Methods with parameters build both language variants before the call,
 * inserting numbers, sizes, names and dates through Formatting and Core.LocalFormat. Where a count
 * decides between singular and plural, the test is written here, either around the call or inside
 * one argument. Several sentences name other labels by their text, so renaming one label can mean
 * editing others.
 */
using System;
using Norrinix.Launcher.ViewModels;

namespace Norrinix.Launcher.Localization;

/// <summary>
/// Every sentence the player reads in the launcher, as one place, in both
/// languages.
/// </summary>
public static class UiText
{
    // ---- Shell ----------------------------------------------------------
    public static string TabPlay => Core.Lang.T("Play", "Gioca");
    /// <summary>
    /// Shell labels: tab names, window buttons, account and help entries, and the close dialog. A
    /// control that read one of these once keeps that string until it reads the getter again.
    /// </summary>
    public static string TabSettings => Core.Lang.T("Settings", "Impostazioni");
    public static string DownloadLauncher => Core.Lang.T("Download launcher", "Scarica launcher");
    public static string CloseMessage => Core.Lang.T("Close the message", "Chiudi il messaggio");
    public static string Minimize => Core.Lang.T("Minimize", "Riduci a icona");
    public static string CloseNorrinix => Core.Lang.T("Close Norrinix", "Chiudi Norrinix");
    public static string DiscordAccount => Core.Lang.T("Discord account", "Account Discord");
    /// <summary>
    /// Both arguments are the same word, so this label reads alike in either language; it still
    /// goes through Core.Lang.T like every other label.
    /// </summary>
    public static string Account => Core.Lang.T("Account", "Account");
    public static string SignOut => Core.Lang.T("Sign out", "Esci");
    public static string SignIn => Core.Lang.T("Sign in", "Accedi");
    public static string HelpAndFaq => Core.Lang.T("Help and FAQ", "Aiuto e domande frequenti");
    public static string Help => Core.Lang.T("Help", "Aiuto");
    public static string DiscordServer => Core.Lang.T("Norrinix Discord server", "Server Discord di Norrinix");
    public static string GameServer => Core.Lang.T("Game server", "Server delle partite");
    /// <summary>
    /// Place names are translated too, and the same city name recurs inside many server sentences
    /// below; change them together.
    /// </summary>
    public static string Milan => Core.Lang.T("Milan", "Milano");
    public static string CloseConfirmTitle => Core.Lang.T("Close Norrinix?", "Chiudere Norrinix?");
    public static string DontClose => Core.Lang.T("Don't close", "Non chiudere");
    public static string Cancel => Core.Lang.T("Cancel", "Annulla");

    /// <summary>The program data folder cannot be used (a security product, or read-only media).</summary>
    public static string DataFolderUnusable => Core.Lang.T(
        "Norrinix can't use its data folder (Documents\\Norrinix and %LOCALAPPDATA%\\Norrinix\\data). Check your antivirus or free disk space, then open Norrinix again.",
        "Norrinix non riesce a usare la cartella dei dati (Documenti\\Norrinix e %LOCALAPPDATA%\\Norrinix\\data). Controlla l'antivirus o lo spazio libero e riapri Norrinix.");

    // ---- Views ----------------------------------------------------------
    public static string Kicker => Core.Lang.T("Fortnite 32.11 · CL 38202817 · Milan server", "Fortnite 32.11 · CL 38202817 · Server di Milano");
    /// <summary>
    /// The embedded "\n" splits the headline into two lines in both languages. ErrorTitle,
    /// LocationTitle and the three WorkTitle texts do the same, so whatever shows them must keep
    /// newlines.
    /// </summary>
    public static string HeroTitle => Core.Lang.T("Back to\nthe island.", "Si torna\nsull'isola.");
    /// <summary>
    /// FactRelease and FactShared pass identical English and Italian texts, so these labels never
    /// change with the language.
    /// </summary>
    public static string FactRelease => Core.Lang.T("Release", "Release");
    public static string FactGameFiles => Core.Lang.T("Game files", "File del gioco");
    public static string FactShared => Core.Lang.T("Shared", "Shared");
    public static string ErrorTitle => Core.Lang.T("Something\nstopped.", "Qualcosa si\nè fermato.");
    /// <summary>
    /// The arrow path repeats the Settings tab name and the SettingLogs label by text. Unexpected
    /// uses the same path, so renaming either label means editing both sentences.
    /// </summary>
    public static string ErrorLogsNote => Core.Lang.T(
        "The technical reason is in the logs (Settings → Logs and support). Logs never contain passwords or tokens.",
        "Il motivo tecnico è nei log (Impostazioni → Log e supporto). I log non contengono password né token.");
    /// <summary>
    /// Link labels end with the "→" character in both languages; the arrow is part of the text, not
    /// added by the view.
    /// </summary>
    public static string ChooseAnotherFolderLink => Core.Lang.T("Choose another folder →", "Scegli un'altra cartella →");
    public static string OpenLogsLink => Core.Lang.T("Open the logs →", "Apri i log →");
    public static string LocationTitle => Core.Lang.T("Where should\nwe install it?", "Dove lo\ninstalliamo?");
    public static string ChangeEllipsis => Core.Lang.T("Change…", "Cambia…");
    public static string ChangeInstallFolder => Core.Lang.T("Change the install folder", "Cambia la cartella di installazione");
    /// <summary>
    /// The trailing space lets the caller append the drive name directly after the word, so "Drive
    /// " plus the name reads as two words.
    /// </summary>
    public static string DrivePrefix => Core.Lang.T("Drive ", "Disco ");
    /// <summary>
    /// NeedPrefix and NeedSuffix wrap an amount as prefix + amount + suffix. English puts its word
    /// after the amount ("... needed") and Italian puts it before ("servono ..."), so each language
    /// fills only one side.
    /// </summary>
    public static string NeedPrefix => Core.Lang.T("", "servono ");
    public static string NeedSuffix => Core.Lang.T(" needed", "");
    /// <summary>
    /// SavedFolderMissing quotes this label's text, without the arrow, inside its sentence; keep
    /// the wording of both in step.
    /// </summary>
    public static string HaveGameLink => Core.Lang.T("I already have the game on this PC →", "Ho già il gioco su questo PC →");

    /// <summary>
    /// Column headings for the download statistics; the numbers beside them are built elsewhere.
    /// </summary>
    public static string StatToDownload => Core.Lang.T("To download", "Da scaricare");
    public static string StatSpeed => Core.Lang.T("Speed", "Velocità");
    public static string StatTimeLeft => Core.Lang.T("Time left", "Tempo rimasto");
    public static string StatFiles => Core.Lang.T("Files", "File");
    /// <summary>
    /// Names for the two download lanes, one for the large game packages and one for small files
    /// together with the Shared.
    /// </summary>
    public static string LaneGamePackages => Core.Lang.T("Game packages", "Pacchetti del gioco");
    public static string LaneSmallFiles => Core.Lang.T("Small files and Shared", "File piccoli e Shared");

    /// <summary>
    /// Texts for the panel shown when the Shared were found outside the expected place: title,
    /// from/to labels, an open-folder button and a check-again button.
    /// </summary>
    public static string MisplacedTitle => Core.Lang.T("The Shared are in another folder", "Gli Shared sono in un'altra cartella");
    public static string MisplacedMove => Core.Lang.T("Move", "Sposta");
    public static string MisplacedTo => Core.Lang.T("To", "In");
    public static string OpenFolder => Core.Lang.T("Open folder", "Apri cartella");
    public static string MisplacedOpenTip => Core.Lang.T("Opens the folder where I found the Shared", "Apre la cartella in cui ho trovato gli Shared");
    /// <summary>
    /// The Recheck text is named by quote-free wording in DockMisplacedHint and MisplacedLead
    /// ("Check again" / "Ricontrolla"); a rename has to reach all three.
    /// </summary>
    public static string Recheck => Core.Lang.T("Check again", "Ricontrolla");
    public static string RecheckTip => Core.Lang.T("Checks the game folder again after you've moved the Shared", "Controlla di nuovo la cartella del gioco dopo aver spostato gli Shared");
    /// <summary>
    /// A note shown during install; it states a promise about resuming that this class does not
    /// enforce.
    /// </summary>
    public static string InstallNote => Core.Lang.T(
        "Every file is checked as it arrives. You can close the launcher: it resumes from here.",
        "Ogni file viene controllato mentre arriva. Puoi chiudere il launcher: riprende da qui.");

    /// <summary>
    /// Settings page labels. Each setting has a heading, an explanatory line and, where needed, a
    /// button label.
    /// </summary>
    public static string SettingGameFolder => Core.Lang.T("Game folder", "Cartella del gioco");
    public static string Change => Core.Lang.T("Change", "Cambia");
    public static string ChangeGameFolderTip => Core.Lang.T("Choose the folder where you already have the game", "Scegli la cartella dove hai già il gioco");
    /// <summary>
    /// The "Verify and repair" heading is named again in CloseConfirmVerify and
    /// SharedMissingVerify, in both languages.
    /// </summary>
    public static string SettingVerify => Core.Lang.T("Verify and repair", "Verifica e ripara");
    public static string SettingVerifyText => Core.Lang.T("Checks every file and re-downloads only damaged or missing ones.", "Controlla tutti i file e riscarica solo quelli rovinati o mancanti.");
    public static string Verify => Core.Lang.T("Verify", "Verifica");
    public static string SettingSpeed => Core.Lang.T("Download speed", "Velocità download");
    public static string SettingSpeedText => Core.Lang.T("Limit the bandwidth if you play or watch videos while it downloads.", "Limita la banda se giochi o guardi video mentre scarica.");

    public static string SpeedMaximum => Core.Lang.T("Maximum", "Massima");

    /// <summary>
    /// This heading is the target of the "Settings → Logs and support" path in ErrorLogsNote and
    /// Unexpected.
    /// </summary>
    public static string SettingLogs => Core.Lang.T("Logs and support", "Log e supporto");
    public static string SettingLogsText => Core.Lang.T("For helpers on Discord: logs never contain passwords or tokens.", "Per chi aiuta su Discord: i log non contengono password né token.");
    public static string OpenLogs => Core.Lang.T("Open logs", "Apri log");
    public static string SignedInWithDiscord => Core.Lang.T("Signed in with Discord", "Connesso con Discord");
    public static string NotSignedIn => Core.Lang.T("You're not signed in yet.", "Non hai ancora fatto l'accesso.");
    /// <summary>
    /// A display string only: the backslashes are escaped literals and the Documents folder name is
    /// translated. Nothing here looks up the folder on disk; LogsOpenFailed takes the real
    /// directory as a parameter instead.
    /// </summary>
    public static string LogFolderDefault => Core.Lang.T("Documents\\Norrinix\\log", "Documenti\\Norrinix\\log");

    public static string SettingName => Core.Lang.T("In-game name", "Nome in gioco");
    public static string ChangeName => Core.Lang.T("Change name", "Cambia nome");
    public static string Save => Core.Lang.T("Save", "Salva");
    public static string Confirm => Core.Lang.T("Confirm", "Conferma");
    /// <summary>
    /// The ten-day interval is written into these texts as a literal word, not computed. If the
    /// interval changes, NameFirstChange and NameCanChangeRule must be edited by hand, while
    /// NameCooldownState already shows the date it is given.
    /// </summary>
    public static string NameFirstChange => Core.Lang.T(
        "You haven't changed it yet: you can change it now, then once every 10 days.",
        "Non l'hai ancora cambiato: puoi cambiarlo adesso, poi una volta ogni 10 giorni.");
    public static string NameCanChange => Core.Lang.T("You can change it now.", "Puoi cambiarlo adesso.");
    public static string NameCanChangeRule => Core.Lang.T(
        "You can change it now; after a change, the next one is possible in 10 days.",
        "Puoi cambiarlo adesso; dopo un cambio, il successivo è possibile tra 10 giorni.");

    /// <summary>
    /// Both interpolated strings are built before Core.Lang.T runs, so Core.LocalFormat.Date and
    /// Core.LocalFormat.Time are each called twice per call. The date and time come from next as
    /// passed; no time zone conversion happens here.
    /// </summary>
    public static string NameCooldownState(DateTimeOffset next)
        => Core.Lang.T(
            $"You can change it again on {Core.LocalFormat.Date(next)} at {Core.LocalFormat.Time(next)}.",
            $"Prossimo cambio possibile dal {Core.LocalFormat.Date(next)} alle {Core.LocalFormat.Time(next)}.");

    public static string NameLoading => Core.Lang.T("Checking whether you can change it…", "Controllo se puoi cambiarlo…");
    public static string NameStatusUnavailable => Core.Lang.T("I can't check when you can change it. You can still try.", "Non riesco a controllare quando puoi cambiarlo. Puoi comunque provare.");
    /// <summary>
    /// Two reasons the name change is blocked: the game is running, or game preparation is still in
    /// progress.
    /// </summary>
    public static string NameCloseGame => Core.Lang.T("Close the game to change your name.", "Chiudi il gioco per cambiare nome.");
    public static string NameWaitPreparation => Core.Lang.T("Wait for the game preparation to finish to change your name.", "Aspetta la fine della preparazione del gioco per cambiare nome.");
    /// <summary>
    /// The 3-16 length and the allowed characters are stated only as text. No validation happens
    /// here, so these texts must match whatever checks the name.
    /// </summary>
    public static string NamePlaceholder => Core.Lang.T("New name (3-16 characters)", "Nuovo nome (3-16 caratteri)");
    public static string NameRulesHint => Core.Lang.T(
        "Letters, numbers and . _ - ; start with a letter or a number. No offensive names or names that imitate others.",
        "Lettere, numeri e . _ - ; inizia con una lettera o un numero. Niente nomi offensivi o che imitano altre persone.");
    public static string NameSaving => Core.Lang.T("Saving your new name…", "Salvo il nuovo nome…");
    public static string NameConfirmTitle => Core.Lang.T("Confirm your new name?", "Confermi il nuovo nome?");

    /// <summary>
    /// The name is inserted as given, without trimming or escaping, between “ ” in English and « »
    /// in Italian. Only the date of next is shown, not the time, unlike NameCooldownState.
    /// </summary>
    public static string NameConfirmBody(string name, DateTimeOffset next)
        => Core.Lang.T(
            $"You will be “{name}”. You'll see it in game the next time you start the game. Your next change will be possible on {Core.LocalFormat.Date(next)}.",
            $"Diventerai «{name}». In gioco lo vedrai dal prossimo avvio del gioco. Il prossimo cambio sarà possibile dal {Core.LocalFormat.Date(next)}.");

    /// <summary>
    /// Uses the same quoting as NameConfirmBody so the confirmation and the success message show
    /// the name alike.
    /// </summary>
    public static string NameSaved(string name)
        => Core.Lang.T(
            $"Done! You are now “{name}”. You'll see it in game the next time you start the game.",
            $"Fatto! Ora sei «{name}». In gioco lo vedrai dal prossimo avvio del gioco.");

    /// <summary>
    /// The legal sentence is split into five pieces that can be read one by one; LegalNotice joins
    /// them.
    /// </summary>
    public static string LegalPrefix => Core.Lang.T("By signing in you accept the ", "Accedendo accetti i ");
    public static string LegalTerms => Core.Lang.T("Terms of Service", "Termini di servizio");
    public static string LegalAnd => Core.Lang.T(" and the ", " e l'");
    public static string LegalPrivacy => Core.Lang.T("Privacy Policy", "Informativa privacy");
    public static string LegalSuffix => Core.Lang.T(
        ". Norrinix is a free community project, not affiliated with Epic Games. You must be at least 14.",
        ". Norrinix è un progetto gratuito della community, non affiliato a Epic Games. Devi avere almeno 14 anni.");

    /// <summary>
    /// Joins prefix, terms, connector, privacy and suffix in the same order for both languages. The
    /// Italian connector " e l'" elides onto the next piece, giving "e l'Informativa privacy". Each
    /// read makes five separate Core.Lang.T calls.
    /// </summary>
    public static string LegalNotice => LegalPrefix + LegalTerms + LegalAnd + LegalPrivacy + LegalSuffix;

    // ---- Primary button -------------------------------------------------
    public static string Play => Core.Lang.T("Play", "Gioca");
    /// <summary>
    /// Play and TabPlay carry the same texts. BackToPlay, DockUpdateAvailableDetail and the two
    /// SettingsBackground texts name that tab or button by its text, so renaming it means editing
    /// them too.
    /// </summary>
    public static string BackToPlay => Core.Lang.T("Back to Play", "Torna a Gioca");
    /// <summary>
    /// The dock is the primary-button area; each state below has a title, usually a detail line and
    /// sometimes a button label.
    /// </summary>
    public static string DockSettingsDefault => Core.Lang.T("Automatic updates on · signed", "Aggiornamenti automatici attivi · firmati");
    public static string DockLauncherUpdateTitle => Core.Lang.T("Updating Norrinix", "Aggiornamento di Norrinix");
    /// <summary>
    /// Test-mode texts: DockProbeTitle, DockProbeDetail, HeroProbe and ProbeMode all describe the
    /// same update test in which the game is not started.
    /// </summary>
    public static string DockProbeTitle => Core.Lang.T("Test mode", "Modalità di prova");
    public static string DockProbeDetail => Core.Lang.T("Update test: the game won't start.", "Prova dell'aggiornamento: il gioco non si avvia.");
    public static string DockStartingTitle => Core.Lang.T("Starting Norrinix", "Avvio di Norrinix");
    public static string DockStartingDetail => Core.Lang.T("Checking updates, sign-in and server…", "Controllo aggiornamenti, accesso e server…");
    /// <summary>
    /// Shown while sign-in continues in the browser; the detail line says the launcher waits
    /// meanwhile.
    /// </summary>
    public static string DockLoginInBrowserTitle => Core.Lang.T("Continue in your browser", "Completa l'accesso nel browser");
    public static string DockLoginInBrowserDetail => Core.Lang.T("The Discord page has opened: I'll wait here.", "Si è aperta la pagina di Discord: ti aspetto qui.");
    public static string DockSignedOutTitle => Core.Lang.T("You're not signed in yet", "Non hai ancora fatto l'accesso");
    public static string DockSignedOutDetail => Core.Lang.T("You need a Discord account. No email, no new password.", "Serve un account Discord. Nessuna email, nessuna password nuova.");
    /// <summary>
    /// LoginCancelled repeats this button's English text inside its sentence; the Italian sentence
    /// repeats "Accedi con Discord" the same way.
    /// </summary>
    public static string SignInWithDiscord => Core.Lang.T("Sign in with Discord", "Accedi con Discord");

    /// <summary>
    /// Built by concatenation as "Full game · size · file count". Formatting.Size and
    /// Formatting.Files each run twice, once per language argument, because both are built before
    /// the call.
    /// </summary>
    public static string DockFullGame(long bytes, long files)
        => Core.Lang.T("Full game · " + Formatting.Size(bytes) + " · " + Formatting.Files(files), "Gioco completo · " + Formatting.Size(bytes) + " · " + Formatting.Files(files));

    public static string DockResumeHint => Core.Lang.T(
        "If you close the launcher or lose your connection, the download picks up where it stopped.",
        "Il download riprende da dove si è fermato se chiudi il launcher o cade la connessione.");

    public static string Install => Core.Lang.T("Install", "Installa");
    public static string DockVerifyAllTitle => Core.Lang.T("Verifying all files", "Verifica di tutti i file");
    public static string DockCheckingFilesTitle => Core.Lang.T("Checking files", "Controllo dei file");
    public static string DockCheckingGameFiles => Core.Lang.T("Checking the game files…", "Controllo i file del gioco…");

    /// <summary>
    /// Word order differs: English puts the size before "missing", Italian puts "Mancano" before
    /// the size. The file count follows in both.
    /// </summary>
    public static string DockMissing(long bytes, long files)
        => Core.Lang.T(Formatting.Size(bytes) + " missing · " + Formatting.Files(files), "Mancano " + Formatting.Size(bytes) + " · " + Formatting.Files(files));

    /// <summary>
    /// Tells the player to move the Shared first and then press Check again, which matches the
    /// Recheck label.
    /// </summary>
    public static string DockMisplacedHint => Core.Lang.T(
        "Move the Shared first, then press Check again: you won't download them again.",
        "Prima sposta gli Shared, poi premi Ricontrolla: non li riscarichi.");

    public static string DownloadAnyway => Core.Lang.T("Download anyway", "Scarica comunque");
    public static string DockKeepsFilesHint => Core.Lang.T("The download picks up where it stopped: files already here are kept.", "Il download riprende da dove si è fermato: i file già presenti restano.");
    public static string ResumeDownload => Core.Lang.T("Resume download", "Riprendi il download");
    public static string Pausing => Core.Lang.T("Pausing…", "Metto in pausa…");
    public static string Downloading => Core.Lang.T("Downloading", "Download in corso");
    public static string Pause => Core.Lang.T("Pause", "Pausa");
    /// <summary>
    /// Shown while the network is down; the detail line says the download resumes without a click.
    /// </summary>
    public static string DockNoConnectionTitle => Core.Lang.T("No connection, retrying…", "Connessione assente, riprovo…");
    public static string DockNoConnectionDetail => Core.Lang.T("The download resumes on its own as soon as you're back online.", "Il download riprende da solo appena torna la rete.");
    public static string DockPausedTitle => Core.Lang.T("Download paused", "Download in pausa");
    public static string DockPausedDetail => Core.Lang.T("It resumes from here: files already downloaded are kept.", "Riprende da qui: i file già scaricati restano.");
    public static string Resume => Core.Lang.T("Resume", "Riprendi");
    public static string DockPreparingTitle => Core.Lang.T("Preparing the game", "Preparazione del gioco");
    /// <summary>
    /// DockServerOffDetail names the Milan server; if the server city text changes, this and the
    /// hero, check and error texts that name it need the same change.
    /// </summary>
    public static string DockServerUnavailableTitle => Core.Lang.T("Server unavailable", "Server non disponibile");
    public static string DockServerOffDetail => Core.Lang.T("The Milan game server is offline right now.", "Il server delle partite di Milano è al momento spento.");
    public static string DockUpdateAvailableTitle => Core.Lang.T("Update available", "Aggiornamento disponibile");
    /// <summary>
    /// Refers to the Play button by its text in both languages.
    /// </summary>
    public static string DockUpdateAvailableDetail => Core.Lang.T("Press Play: I'll install it, then start the game.", "Premi Gioca: lo installo e poi avvio la partita.");
    public static string DockReadyTitle => Core.Lang.T("Ready", "Pronto");
    public static string CheckingMilanServer => Core.Lang.T("Checking the Milan server…", "Controllo il server di Milano…");
    public static string DockReadyDetail => Core.Lang.T("Keep the launcher open while you play: it connects the game to the server.", "Tieni aperto il launcher mentre giochi: collega il gioco al server.");
    public static string InGame => Core.Lang.T("In game", "In partita");
    public static string DockStartingGameTitle => Core.Lang.T("Starting the game", "Avvio della partita");
    public static string DockInGameDetail => Core.Lang.T("Keep the launcher open: it connects the game to the Milan server.", "Tieni aperto il launcher: collega il gioco al server di Milano.");
    /// <summary>
    /// DockErrorDetail and FilesNotDownloaded both tell the player to press Retry, so they rely on
    /// the Retry label's wording.
    /// </summary>
    public static string DockErrorTitle => Core.Lang.T("I can't continue", "Non riesco a continuare");
    public static string DockErrorDetail => Core.Lang.T("Press Retry: files already downloaded stay where they are.", "Premi Riprova: i file già scaricati restano dove sono.");
    public static string Retry => Core.Lang.T("Retry", "Riprova");

    /// <summary>
    /// There are three close warnings, one for each kind of running work: the download text speaks
    /// of pausing, while the verify and quick-check texts speak of stopping. PauseAndClose and
    /// StopAndClose use the same two verbs.
    /// </summary>
    public static string CloseConfirmPause => Core.Lang.T(
        "The download will pause: files already downloaded are kept and it resumes from here next time.",
        "Il download si mette in pausa: i file già scaricati restano e alla prossima apertura riprende da qui.");

    /// <summary>
    /// Names the Verify and repair setting so the player can finish the interrupted check later.
    /// </summary>
    public static string CloseConfirmVerify => Core.Lang.T(
        "I'll stop the verification safely: damaged files found so far will be downloaded again next time. To check the rest, press Verify and repair again.",
        "Interrompo la verifica in modo sicuro: i file rovinati già trovati restano da riscaricare alla prossima apertura. Per controllare gli altri, premi di nuovo Verifica e ripara.");

    public static string CloseConfirmCheck => Core.Lang.T(
        "I'll stop the check safely: it starts again from here next time.",
        "Interrompo il controllo in modo sicuro: alla prossima apertura riparte da qui.");

    public static string PauseAndClose => Core.Lang.T("Pause and close", "Metti in pausa e chiudi");
    public static string StopAndClose => Core.Lang.T("Stop and close", "Interrompi e chiudi");

    /// <summary>
    /// The Italian sentence adds that the browser opens, which the English text does not say; both
    /// keep the note about what account data is kept.
    /// </summary>
    public static string HeroSignedOut => Core.Lang.T(
        "Sign in with Discord in your browser. Norrinix only keeps your Discord ID, name and avatar, never your password or email.",
        "Accedi con Discord per entrare. Si apre il browser: Norrinix conserva solo ID Discord, nome e avatar, mai la password né l'email.");
    /// <summary>
    /// Hero texts come in pairs, one for the server being offline and one for online, for both the
    /// update and the ready states. Nothing here picks the variant; the caller does.
    /// </summary>
    public static string HeroUpdateOffline => Core.Lang.T(
        "An update is out: I'll install it when you press Play, which turns on as soon as the Milan server is back online.",
        "È uscito un aggiornamento: lo installo quando premi Gioca, che si attiva appena il server di Milano torna online.");
    public static string HeroUpdate => Core.Lang.T(
        "An update is out: I'll install it when you press Play, then you're in the lobby.",
        "È uscito un aggiornamento: lo installo quando premi Gioca, poi entri in lobby.");
    public static string HeroReadyOffline => Core.Lang.T(
        "The game is ready. Play turns on by itself as soon as the Milan server is back online.",
        "Il gioco è pronto. Gioca si attiva da solo appena il server di Milano torna online.");
    public static string HeroReady => Core.Lang.T(
        "All up to date. Jump into the lobby, invite friends from the game and pick a mode.",
        "Tutto aggiornato. Entra in lobby, invita gli amici dal gioco e scegli la modalità.");
    public static string HeroPlaying => Core.Lang.T(
        "Have a good game! When you close Fortnite you'll be back here.",
        "Buona partita! Quando chiudi Fortnite torni qui.");
    public static string HeroProbe => Core.Lang.T(
        "Update test mode: game preparation is turned off.",
        "Modalità di prova dell'aggiornamento: la preparazione del gioco è disattivata.");
    public static string HeroStarting => Core.Lang.T("One moment and you're in.", "Un attimo e sei dentro.");

    /// <summary>
    /// Two states of the game files fact: needing an update or verified.
    /// </summary>
    public static string GameFilesNeedUpdate => Core.Lang.T("Needs update", "Da aggiornare");
    public static string GameFilesVerified => Core.Lang.T("Verified", "Verificati");

    /// <summary>
    /// The percent is formatted with Core.Lang.Culture through int.ToString(IFormatProvider) and is
    /// not clamped. For example, 42 gives "Downloading · 42% · go back to Play for details", and
    /// 150 would show 150%.
    /// </summary>
    public static string SettingsBackgroundDownload(int percent)
        => Core.Lang.T(
            "Downloading · " + percent.ToString(Core.Lang.Culture) + "% · go back to Play for details",
            "Download in corso · " + percent.ToString(Core.Lang.Culture) + "% · torna a Gioca per i dettagli");
    public static string SettingsBackgroundWork => Core.Lang.T("Working: go back to Play for details", "Operazione in corso: torna a Gioca per i dettagli");

    /// <summary>
    /// The address is appended at the end, unchanged, so the player can copy it. English puts a
    /// colon before it; Italian does not.
    /// </summary>
    public static string BrowserFailed(string url)
        => Core.Lang.T("I can't open the browser. Open this address yourself: " + url, "Non riesco ad aprire il browser. Apri a mano " + url);

    /// <summary>
    /// The path is appended as given with no closing full stop, so the sentence ends exactly on the
    /// path.
    /// </summary>
    public static string ExplorerFailed(string path)
        => Core.Lang.T("I can't open File Explorer. The folder is " + path, "Non riesco ad aprire Esplora file. La cartella è " + path);
    public static string NoFolderChosen => Core.Lang.T("No folder chosen", "Nessuna cartella scelta");
    public static string ChooseInstallFromPlay => Core.Lang.T("Choose where to install the game from the Play tab.", "Scegli dove installare il gioco dalla scheda Gioca.");
    /// <summary>
    /// Labels for where the Shared stand: not checked yet, inside the game folder, next to it, or
    /// partly present (SharedPartial).
    /// </summary>
    public static string SharedNotChecked => Core.Lang.T("Shared not checked yet", "Shared non ancora controllati");
    public static string SharedInGame => Core.Lang.T("Shared inside the game folder", "Shared dentro la cartella del gioco");
    public static string SharedBeside => Core.Lang.T("Shared next to the game folder", "Shared accanto alla cartella del gioco");

    /// <summary>
    /// Formatting.Fraction receives present and expected as passed; nothing here checks that
    /// present is at most expected or that expected is above zero.
    /// </summary>
    public static string SharedPartial(long present, long expected)
        => Core.Lang.T(
            "Shared: " + Formatting.Fraction(present, expected) + " · completed by the download",
            "Shared: " + Formatting.Fraction(present, expected) + " · si completano con il download");

    /// <summary>
    /// The directory is inserted as given into both languages; the sentence tells the player that
    /// the current settings stay in use until the launcher closes.
    /// </summary>
    public static string SettingsSaveFailed(string directory)
        => Core.Lang.T(
            "I can't save the settings in " + directory + ". They stay in effect until you close Norrinix.",
            "Non riesco a salvare le impostazioni in " + directory + ". Restano valide fino alla chiusura di Norrinix.");

    /// <summary>
    /// Like ExplorerFailed, this names the folder so the player can open it by hand.
    /// </summary>
    public static string LogsOpenFailed(string directory)
        => Core.Lang.T("I can't open the log folder. It is in " + directory + ".", "Non riesco ad aprire la cartella dei log. Si trova in " + directory + ".");

    public static string CheckingSignIn => Core.Lang.T("Checking your sign-in…", "Controllo l'accesso…");
    public static string SignInCheckFailed => Core.Lang.T(
        "I can't verify your sign-in. Check your connection: I'll try again when needed.",
        "Non riesco a verificare l'accesso. Controlla la connessione: riprovo quando serve.");
    public static string ProbeMode => Core.Lang.T("Update test mode.", "Modalità di prova dell'aggiornamento.");

    /// <summary>
    /// Messages for the launcher updating itself: incomplete, blocked by the running game, missing
    /// helper, verified and restarting, failed, postponed and downloading.
    /// </summary>
    public static string LauncherUpdateIncomplete => Core.Lang.T(
        "The launcher update didn't finish. You can carry on with this version or download it again.",
        "Aggiornamento del launcher non completato. Puoi continuare con questa versione o scaricarlo di nuovo.");
    public static string CloseFortniteBeforeLauncherUpdate => Core.Lang.T(
        "Close Fortnite before updating the launcher.",
        "Chiudi Fortnite prima di aggiornare il launcher.");
    public static string UpdateHelperMissing => Core.Lang.T(
        "The update helper isn't included in this package.",
        "Il programma di aggiornamento non è disponibile in questo pacchetto.");
    public static string UpdateVerifiedRestarting => Core.Lang.T("Update verified. Restarting Norrinix…", "Aggiornamento verificato. Riavvio Norrinix…");
    public static string LauncherUpdateFailed => Core.Lang.T(
        "I can't update Norrinix. You can carry on or download the updated launcher.",
        "Non riesco ad aggiornare Norrinix. Puoi continuare o scaricare il launcher aggiornato.");
    public static string LauncherUpdatePostponed => Core.Lang.T(
        "Launcher update postponed. You can carry on with this version.",
        "Aggiornamento del launcher rimandato. Puoi continuare con questa versione.");
    public static string DownloadingLauncherUpdate => Core.Lang.T("Downloading the Norrinix update…", "Scarico l'aggiornamento di Norrinix…");
    /// <summary>
    /// Unlike BrowserFailed, this sign-in version gives no address and points the player to the
    /// Windows default browser setting.
    /// </summary>
    public static string LoginBrowserFailed => Core.Lang.T(
        "I can't open the browser to sign in. Check your default browser in Windows and try again.",
        "Non riesco ad aprire il browser per l'accesso. Controlla il browser predefinito di Windows e riprova.");

    /// <summary>
    /// C# string concatenation treats a null name as empty, so a null name gives "Hi , your account
    /// is linked." rather than an exception.
    /// </summary>
    public static string SignedInHello(string name) => Core.Lang.T("Hi " + name + ", your account is linked.", "Ciao " + name + ", il tuo account è collegato.");
    public static string LoginCancelled => Core.Lang.T(
        "Sign-in cancelled. Press Sign in with Discord whenever you like.",
        "Accesso annullato. Premi Accedi con Discord quando vuoi.");
    public static string SignedOutNotice => Core.Lang.T("You've signed out of your account.", "Hai scollegato il tuo account.");
    public static string ServiceUnreachable => Core.Lang.T("The Norrinix service can't be reached. Check your connection.", "Il servizio Norrinix non è raggiungibile. Controlla la connessione.");
    /// <summary>
    /// Two interruption messages: one for game preparation and one for the file check.
    /// </summary>
    public static string PreparationInterrupted => Core.Lang.T("Game preparation stopped before it finished.", "La preparazione del gioco si è interrotta prima della fine.");
    public static string CheckInterrupted => Core.Lang.T("The file check stopped before it finished.", "Il controllo dei file si è interrotto prima della fine.");
    public static string CloseFortniteBeforeQuit => Core.Lang.T(
        "Close Fortnite before quitting the launcher: the game connection has to stay open.",
        "Chiudi Fortnite prima di uscire dal launcher: la connessione alla partita deve restare aperta.");

    // ---- Work ticker ----------------------------------------------------
    public static string WorkTitlePreparing => Core.Lang.T("Getting the\ngame ready.", "Prepariamo\nil gioco.");

    /// <summary>
    /// Work titles follow the hero layout with a "\n" break, one for each kind of work: preparing,
    /// verify and repair, and quick check.
    /// </summary>
    public static string WorkTitleVerify => Core.Lang.T("Verify\nand repair.", "Verifica\ne riparazione.");

    public static string WorkTitleCheck => Core.Lang.T("Checking\nthe files.", "Controllo\ni file.");

    /// <summary>
    /// One note for each work title. The preparing note tells the player that Play turns on without
    /// any action.
    /// </summary>
    public static string WorkNotePreparing => Core.Lang.T(
        "I check the patch, executable and Shared before every game. Nothing to do: Play turns on by itself.",
        "Controllo patch, eseguibile e Shared prima di ogni partita. Non serve fare nulla: Gioca si attiva da solo.");

    public static string WorkNoteVerify => Core.Lang.T(
        "I re-download only damaged or missing files: the others stay where they are.",
        "Riscarico solo i file rovinati o mancanti: gli altri restano dove sono.");

    /// <summary>
    /// The size is the total that the quick check does not read again; it is inserted with
    /// Formatting.Size in both languages.
    /// </summary>
    public static string WorkNoteQuick(long bytes)
        => Core.Lang.T(
            "Quick check of names and sizes: I don't re-read all " + Formatting.Size(bytes) + ".",
            "Controllo veloce di nomi e dimensioni: non rileggo tutti i " + Formatting.Size(bytes) + ".");
    /// <summary>
    /// These step messages end with the single "…" character, not three dots, which matters when
    /// measuring or trimming them.
    /// </summary>
    public static string CheckingPatchFiles => Core.Lang.T("Checking the patch files…", "Controllo i file della patch…");
    public static string DownloadingComponents => Core.Lang.T("Downloading the updated game components…", "Scarico i componenti aggiornati del gioco…");
    public static string LoadingGameList => Core.Lang.T("Loading the list of game files…", "Carico l'elenco dei file del gioco…");
    public static string ReadingEveryFile => Core.Lang.T("Reading and comparing every game file…", "Leggo e confronto ogni file del gioco…");
    public static string CheckingPresentFiles => Core.Lang.T("Checking the game files already here…", "Controllo i file del gioco già presenti…");

    /// <summary>
    /// The amount done uses Formatting.Gigabytes while the total uses Formatting.Size, and the file
    /// counts go through Formatting.FilesFraction. Unlike TransferNumbers, nothing caps done at
    /// total, and each formatter runs twice per call.
    /// </summary>
    public static string DeepCheckNumbers(long bytesDone, long bytesTotal, long filesDone, long filesTotal)
        => Core.Lang.T(
            $"{Formatting.Gigabytes(bytesDone)} of {Formatting.Size(bytesTotal)} · {Formatting.FilesFraction(filesDone, filesTotal)}",
            $"{Formatting.Gigabytes(bytesDone)} di {Formatting.Size(bytesTotal)} · {Formatting.FilesFraction(filesDone, filesTotal)}");

    /// <summary>
    /// This does not call Core.Lang.T, so it reads the same in both languages. Math.Min caps the
    /// shown amount at the total: with current 1,200 and total 1,000, both sides are formatted from
    /// 1,000. The literal "MB" follows the total only.
    /// </summary>
    public static string TransferNumbers(long current, long total, double bytesPerSecond) =>
        $"{Formatting.Megabytes(Math.Min(current, total))} / {Formatting.Megabytes(total)} MB · {Formatting.Speed(bytesPerSecond)}";

    /// <summary>
    /// These are fragments the caller joins, not full sentences. InstallOf wraps a size as "of
    /// size" or "di size".
    /// </summary>
    public static string InstallChecking => Core.Lang.T("Checking", "Controllo");
    public static string InstallOfDownloaded => Core.Lang.T("files already downloaded", "dei file già scaricati");
    public static string InstallOf(long bytes) => Core.Lang.T("of " + Formatting.Size(bytes), "di " + Formatting.Size(bytes));
    public static string WaitingForNetwork => Core.Lang.T("Waiting for network", "In attesa della rete");
    public static string InstallTitleChecking => Core.Lang.T("Checking files already downloaded", "Controllo i file già scaricati");
    public static string InstallTitleFinishing => Core.Lang.T("Finishing the installation…", "Completo l'installazione…");

    /// <summary>
    /// The singular branch sits inside the English argument only, so files == 1 gives the literal
    /// "1 large file" in English, while the Italian text always uses Formatting.Count plus " file
    /// grandi".
    /// </summary>
    public static string BulkLabel(long files)
        => Core.Lang.T(files == 1 ? "1 large file" : Formatting.Count(files) + " large files", Formatting.Count(files) + " file grandi");

    /// <summary>
    /// PlanFresh reports only what will be downloaded. PlanPartial also reports how many files are
    /// already present. Both go through Formatting.Files and Formatting.Size twice per call.
    /// </summary>
    public static string PlanFresh(long missingFiles, long missingBytes)
        => Core.Lang.T(
            $"The folder is ready. Downloading {Formatting.Files(missingFiles)} ({Formatting.Size(missingBytes)}).",
            $"La cartella è pronta. Scarico {Formatting.Files(missingFiles)} ({Formatting.Size(missingBytes)}).");

    public static string PlanPartial(long presentFiles, long missingFiles, long missingBytes)
        => Core.Lang.T(
            $"{Formatting.Files(presentFiles)} already here. {Formatting.Files(missingFiles)} missing ({Formatting.Size(missingBytes)}): I'll download only those.",
            $"Già presenti {Formatting.Files(presentFiles)}. Mancano {Formatting.Files(missingFiles)} ({Formatting.Size(missingBytes)}): scarico solo quelli.");

    /// <summary>
    /// The size is the amount the player avoids downloading again by moving the Shared; the
    /// sentence names the Check again button.
    /// </summary>
    public static string MisplacedLead(long bytes)
        => Core.Lang.T("Move them and press Check again: that way you don't download " + Formatting.Size(bytes) + " again.", "Spostali e premi Ricontrolla: così non riscarichi " + Formatting.Size(bytes) + ".");

    /// <summary>
    /// The count test sits outside Core.Lang.T, so both languages get the singular only for exactly
    /// 1. A count of 0 or any other value takes the plural branch through Formatting.Count.
    /// </summary>
    public static string FilesToRetry(long files)
        => files == 1
            ? Core.Lang.T("1 file to retry: carrying on with the others.", "1 file da riprovare: continuo con gli altri.")
            : Core.Lang.T(Formatting.Count(files) + " files to retry: carrying on with the others.", Formatting.Count(files) + " file da riprovare: continuo con gli altri.");

    /// <summary>
    /// Progress lines shown while a chosen folder is searched for the game and then measured.
    /// </summary>
    public static string SearchingFolder => Core.Lang.T("Looking for Fortnite 32.11 in the chosen folder…", "Cerco Fortnite 32.11 nella cartella scelta…");
    public static string MeasuringFolder => Core.Lang.T("Working out what's missing in the chosen folder…", "Calcolo quanto manca nella cartella scelta…");

    /// <summary>
    /// Formatting.DiskSize runs four times per call, always with false as its second argument; free
    /// and total are passed through as given.
    /// </summary>
    public static string DiskFreeOf(long free, long total)
        => Core.Lang.T(
            Formatting.DiskSize(free, false) + " free of " + Formatting.DiskSize(total, false),
            Formatting.DiskSize(free, false) + " liberi su " + Formatting.DiskSize(total, false));

    /// <summary>
    /// Starts lower-case, unlike CheckSpaceUnreadable, so it reads as part of a longer line rather
    /// than as a label on its own.
    /// </summary>
    public static string FreeSpaceUnavailable => Core.Lang.T("free space unavailable", "spazio libero non disponibile");

    public static string InvalidPath => Core.Lang.T("Invalid path", "Percorso non valido");

    /// <summary>
    /// The folder name is inserted as given; the sentence says a folder of that name is created,
    /// but the creation happens outside this class.
    /// </summary>
    public static string PickInstallFolderTitle(string folderName)
        => Core.Lang.T(
            "Choose where to install Fortnite 32.11 (Norrinix creates the folder " + folderName + ")",
            "Scegli dove installare Fortnite 32.11 (Norrinix crea la cartella " + folderName + ")");

    /// <summary>
    /// FolderUnusable already ends by asking for another folder; ChooseAnotherFolderSuffix is the
    /// separate tail for other messages.
    /// </summary>
    public static string FolderUnusable => Core.Lang.T("This folder can't be used. Choose another one.", "Questa cartella non può essere usata. Scegline un'altra.");

    public static string PickExistingGameTitle => Core.Lang.T(
        "Select the Fortnite 32.11 folder (the one you extracted it into works too)",
        "Seleziona la cartella di Fortnite 32.11 (va bene anche quella in cui l'hai estratto)");

    /// <summary>
    /// The leading space lets it follow a sentence ending in a full stop, so "X." plus this suffix
    /// becomes "X. Choose another folder."
    /// </summary>
    public static string ChooseAnotherFolderSuffix => Core.Lang.T(" Choose another folder.", " Scegli un'altra cartella.");

    /// <summary>
    /// The root is the folder where the game was found after the saved path stopped matching; it is
    /// inserted as given.
    /// </summary>
    public static string GameFolderRelocated(string root)
        => Core.Lang.T("The game folder had changed: I found Fortnite 32.11 in " + root + ".", "La cartella del gioco era cambiata: ho trovato Fortnite 32.11 in " + root + ".");

    /// <summary>
    /// Quotes the HaveGameLink wording without its arrow, inside “ ” in English and « » in Italian.
    /// </summary>
    public static string SavedFolderMissing => Core.Lang.T(
        "The saved game folder no longer contains Fortnite 32.11. Choose where to install it, or show where it is with “I already have the game on this PC”.",
        "La cartella del gioco salvata non contiene più Fortnite 32.11. Scegli dove installarlo, oppure indica dove si trova con «Ho già il gioco su questo PC».");

    /// <summary>
    /// Progress lines for the patch update check and the Shared checks.
    /// </summary>
    public static string CheckingPatchUpdates => Core.Lang.T("Checking for patch updates…", "Controllo gli aggiornamenti della patch…");
    public static string CheckingPresentShared => Core.Lang.T("Checking the Shared already here…", "Controllo gli Shared già presenti…");
    public static string CheckingShared => Core.Lang.T("Checking the Shared…", "Controllo gli Shared…");

    /// <summary>
    /// Follows the FilesToRetry pattern: a dedicated sentence only for exactly 1 file, and the
    /// Formatting.Count plural for every other count.
    /// </summary>
    public static string FilesNotDownloaded(long files)
        => files == 1
            ? Core.Lang.T("One game file wasn't downloaded. Press Retry: I'll get just that one.", "Un file del gioco non è stato scaricato. Premi Riprova: riprendo solo quello.")
            : Core.Lang.T(Formatting.Count(files) + " game files weren't downloaded. Press Retry: I'll get just the missing ones.", Formatting.Count(files) + " file del gioco non sono stati scaricati. Premi Riprova: riprendo solo quelli mancanti.");

    /// <summary>
    /// Names both the Settings tab and the Verify and repair button by their text in each language.
    /// </summary>
    public static string SharedMissingVerify => Core.Lang.T(
        "Some of the game's Shared are missing. Open Settings and press Verify and repair: I'll download only the missing ones.",
        "Mancano alcuni Shared del gioco. Apri Impostazioni e premi Verifica e ripara: scarico solo quelli mancanti.");

    public static string LaunchNotReady => Core.Lang.T(
        "Launching isn't ready yet. The package doesn't contain all the components it needs.",
        "L'avvio è in preparazione. Il pacchetto non contiene ancora tutti i componenti necessari.");

    /// <summary>
    /// Names the Milan server; MatchEnded reuses the island wording of HeroTitle.
    /// </summary>
    public static string MilanUnavailable => Core.Lang.T(
        "The Milan server isn't available right now.",
        "Il server di Milano non è disponibile al momento.");

    public static string MatchEnded => Core.Lang.T(
        "Match over. You can go back to the island whenever you like.",
        "Partita terminata. Puoi tornare sull'isola quando vuoi.");

    // ---- Core.LocalFormat -------------------------------------------------

    public static string LessThanOneMinute => Core.Lang.T("less than 1 min", "meno di 1 min");
    /// <summary>
    /// The trailing space lets this prefix join an estimate directly, as "about " plus a duration.
    /// </summary>
    public static string About => Core.Lang.T("about ", "circa ");
    /// <summary>
    /// Exactly 1 gives a literal "1 day" in both languages. Any other count, 0 included, takes the
    /// plural built with Formatting.Count.
    /// </summary>
    public static string Days(long count)
        => count == 1 ? Core.Lang.T("1 day", "1 giorno") : Core.Lang.T(Formatting.Count(count) + " days", Formatting.Count(count) + " giorni");

    // ---- Install folder checks --------------------------------------------

    public static string CheckSpaceUnreadable => Core.Lang.T("Free space unreadable", "Spazio libero non leggibile");
    /// <summary>
    /// Install-folder check results. Most come as pairs stating the two outcomes of one test:
    /// enough or too little space, inside or outside a synced folder, inside or outside system
    /// folders. CheckMeasuring covers the time before the result is known.
    /// </summary>
    public static string CheckMeasuring => Core.Lang.T("Working out the space needed…", "Calcolo lo spazio che serve…");
    public static string CheckSpaceBeforeDownload => Core.Lang.T("Space checked before the download", "Spazio controllato prima del download");
    public static string CheckSpaceOk => Core.Lang.T("Enough space", "Spazio sufficiente");
    public static string CheckSpaceShort => Core.Lang.T("Not enough space", "Spazio insufficiente");
    public static string CheckInOneDrive => Core.Lang.T("Inside OneDrive or a link", "Dentro OneDrive o un collegamento");
    public static string CheckOutsideOneDrive => Core.Lang.T("Outside OneDrive", "Fuori da OneDrive");
    public static string CheckInSystem => Core.Lang.T("Inside Program Files or Windows", "Dentro Programmi o Windows");
    public static string CheckOutsideSystem => Core.Lang.T("Outside Program Files and Windows", "Fuori da Programmi e Windows");
    /// <summary>
    /// Both texts only report the numbers they are given; the comparison against the maximum
    /// happens in the caller, which chooses between CheckPathShort and CheckPathLong.
    /// </summary>
    public static string CheckPathShort(int length) => Core.Lang.T("Short path (" + Formatting.Count(length) + " characters)", "Percorso corto (" + Formatting.Count(length) + " caratteri)");
    public static string CheckPathLong(int length, int maximum) =>
        Core.Lang.T($"Path too long ({Formatting.Count(length)} characters, maximum {Formatting.Count(maximum)})",
                    $"Percorso troppo lungo ({Formatting.Count(length)} caratteri, massimo {Formatting.Count(maximum)})");

    // ---- Norrinix.Launcher.Helpers (Errors, StatusChecks) -----------------

    public static string Unexpected => Core.Lang.T(
        "Something unexpected went wrong. Try again; if it keeps happening, open Settings → Logs and support.",
        "Si è verificato un errore imprevisto. Riprova; se continua, apri Impostazioni → Log e supporto.");

    /// <summary>
    /// Unreachable, ServiceUnreachable and ServiceNotResponding differ only in wording; which
    /// failure maps to which is decided outside this class.
    /// </summary>
    public static string Unreachable => Core.Lang.T(
        "The service can't be reached. Check your connection and try again.",
        "Il servizio non è raggiungibile. Controlla la connessione e riprova.");

    /// <summary>
    /// When availableBytes is 0 or more, the text adds "(now size)." before its end. A negative
    /// value leaves the free amount out and ends with a plain ".". The ternary is written inside
    /// each language argument, and the drive letter is inserted as given.
    /// </summary>
    public static string DiskFullOnDrive(string letter, long requiredBytes, long availableBytes) =>
        Core.Lang.T(
            $"Drive {letter} is full: the download needs {Formatting.Size(requiredBytes)} free to finish" + (availableBytes >= 0 ? " (now " + Formatting.Size(availableBytes) + ")." : "."),
            $"Sul disco {letter} lo spazio non basta: per finire il download servono {Formatting.Size(requiredBytes)} liberi" + (availableBytes >= 0 ? " (ora " + Formatting.Size(availableBytes) + ")." : "."));

    /// <summary>
    /// Closing set of failure messages. Each names a likely cause and the next step for the player,
    /// such as waiting, signing in again, choosing another folder or checking free space.
    /// </summary>
    public static string ServiceTemporaryProblem => Core.Lang.T("The Norrinix service has a temporary problem. Try again shortly.", "Il servizio Norrinix ha un problema temporaneo. Riprova tra poco.");
    public static string SignInInvalid => Core.Lang.T("Sign-in not valid. Sign in with Discord again.", "Accesso non valido. Accedi di nuovo con Discord.");
    public static string ServiceNotResponding => Core.Lang.T("The service isn't responding. Check your connection and try again.", "Il servizio non risponde. Controlla la connessione e riprova.");
    public static string WindowsDeniedWrite => Core.Lang.T("Windows won't allow writing to this folder. Choose another one or check your antivirus.", "Windows non permette di scrivere in questa cartella. Scegline un'altra o controlla l'antivirus.");
    public static string FolderPathTooLong => Core.Lang.T("The folder path is too long. Choose a folder closer to the root of the drive.", "Il percorso della cartella è troppo lungo. Scegli una cartella più vicina alla radice del disco.");
    public static string FolderGone => Core.Lang.T("The folder no longer exists or the drive isn't connected.", "La cartella non esiste più o l'unità non è collegata.");
    public static string DiskIoError => Core.Lang.T("Disk read or write error. Try again; if it keeps happening, check the free space and your antivirus.", "Errore di lettura o scrittura sul disco. Riprova; se continua, controlla lo spazio libero e l'antivirus.");
    public static string DataInvalid => Core.Lang.T("The data received isn't valid. Try again shortly.", "I dati ricevuti non sono validi. Riprova tra poco.");
}
