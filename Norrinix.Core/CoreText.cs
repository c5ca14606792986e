/*
 * Supplies the user-facing texts of the Norrinix.Core client as static properties and methods.
 * Each one hands Lang.T an English string followed by an Italian string. Properties are
 * expression-bodied, so every read calls Lang.T again. Methods take the variable parts (paths,
 * counts, HTTP statuses, dates, byte sizes) and splice them into both variants, formatting numbers
 * through Inv, LocalFormat or Lang.Culture. Some members are fragments meant for assembly: the
 * ManifestReason texts feed GameListInvalid, and a few Locate texts begin with a space so they can
 * be appended. UpdaterFailure turns the string codes in UpdaterFailureCode back into messages.
 */
using System;
using System.Globalization;

namespace Norrinix.Core;

/// <summary>
/// The messages shown by the installable client (Norrinix.Core), rendered in the
/// launcher's language. Each one is a (English, Italian) pair: the language is
/// read where the message is requested, so a change applies to the next one, and
/// translated literals can't drift apart.
/// </summary>
public static class CoreText
{
    /// <summary>
    /// Formats with the invariant culture, so changelists and counts come out as plain digits with
    /// a '-' sign whatever the launcher's language is. An int argument, such as LocateCopies'
    /// count, widens implicitly to long. This matters inside the interpolated strings below:
    /// interpolating a long directly would format it with the current culture. Example: 12345
    /// always yields "12345".
    /// </summary>
    static string Inv(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Like every property in this class, this getter calls Lang.T on each access, with the English
    /// text first and the Italian second. A caller that stores the returned string keeps that
    /// language even after the launcher's language changes.
    /// </summary>
    public static string UnexpectedResponse =>
        Lang.T("The service gave an unexpected answer. Try again shortly.",
               "Il servizio ha risposto in modo inatteso. Riprova tra poco.");
    public static string DiscordAddressInvalid =>
        Lang.T("The Discord sign-in address isn't valid.",
               "L'indirizzo di accesso Discord non è valido.");
    public static string LoginTimedOut =>
        Lang.T("Time's up. Press Sign in with Discord again.",
               "Tempo scaduto. Premi di nuovo Accedi con Discord.");
    /// <summary>
    /// Short imperative texts such as this one and SignInAgain have no context of their own, so
    /// they read best appended after a sentence that explains the failure.
    /// </summary>
    public static string SignInFirst => Lang.T("Sign in with Discord first.", "Accedi prima con Discord.");
    public static string SessionExpired =>
        Lang.T("Your sign-in has expired. Sign in with Discord again.",
               "Accesso scaduto. Accedi di nuovo con Discord.");
    public static string SignInAgain => Lang.T("Sign in with Discord again.", "Accedi di nuovo con Discord.");
    /// <summary>
    /// The text covers two cases at once, a service that is starting and one that is temporarily
    /// down, so it fits any status where waiting is the right advice.
    /// </summary>
    public static string ServiceStarting =>
        Lang.T("The service is getting ready or is temporarily unavailable.",
               "Servizio in preparazione o temporaneamente non disponibile.");
    public static string TooManyRequests => Lang.T("Too many requests. Try again shortly.", "Troppe richieste. Riprova tra poco.");
    /// <summary>An unexpected status code from the service.</summary>
    public static string ServiceUnavailable(int status) =>
        Lang.T("The service isn't available (HTTP " + LocalFormat.Status(status) + ").",
               "Il servizio non è disponibile (HTTP " + LocalFormat.Status(status) + ").");
    /// <summary>
    /// The limits 3 and 16 are literal text written into both variants, not values read from
    /// anywhere. A different length rule has to be typed into both strings by hand. The same goes
    /// for the character set listed in NameCharset.
    /// </summary>
    public static string NameLength =>
        Lang.T("The name must be 3 to 16 characters long.", "Il nome deve avere da 3 a 16 caratteri.");
    public static string NameCharset =>
        Lang.T("Use only letters, numbers and . _ - (no spaces or accents).",
               "Usa solo lettere, numeri e . _ - (niente spazi o accenti).");
    public static string NameStart =>
        Lang.T("The name must start with a letter or a number.", "Il nome deve iniziare con una lettera o un numero.");
    /// <summary>
    /// "Symbols" here means the three separators . _ - allowed by NameCharset. The message names no
    /// specific pair, so it fits any two of them side by side.
    /// </summary>
    public static string NameSeparators =>
        Lang.T("Don't use two symbols in a row.", "Non usare due simboli di fila.");
    public static string NameLetter =>
        Lang.T("The name must contain at least one letter.", "Il nome deve contenere almeno una lettera.");
    public static string NameReserved => Lang.T("This name isn't available.", "Questo nome non è disponibile.");
    public static string NameTaken => Lang.T("Another player already uses this name.", "Questo nome è già usato da un altro giocatore.");
    public static string NameSame => Lang.T("That's already your name.", "È già il tuo nome.");
    /// <summary>
    /// LocalFormat.Date is called once per variant with the same value, so both languages show the
    /// same moment. NameCooldownUnknown below is the same warning without a date.
    /// </summary>
    public static string NameCooldown(DateTimeOffset next) =>
        Lang.T("You changed your name recently. You can change it again on " + LocalFormat.Date(next) + ".",
               "Hai già cambiato nome di recente. Potrai cambiarlo di nuovo dal " + LocalFormat.Date(next) + ".");
    public static string NameCooldownUnknown =>
        Lang.T("You changed your name recently. Try again in a few days.",
               "Hai già cambiato nome di recente. Riprova tra qualche giorno.");
    /// <summary>
    /// This is the rate-limit wording for name changes only. TooManyRequests is the general one and
    /// speaks of a short wait rather than minutes.
    /// </summary>
    public static string NameRateLimited =>
        Lang.T("Too many attempts. Try again in a few minutes.",
               "Troppi tentativi. Riprova tra qualche minuto.");
    public static string NameSignedOut =>
        Lang.T("Sign in with Discord to change your name.", "Accedi con Discord per cambiare il nome.");
    public static string NameRefused =>
        Lang.T("The service didn't accept this name. Try another one.",
               "Il servizio non ha accettato questo nome. Provane un altro.");
    public static string NameUnavailableNow =>
        Lang.T("I can't change your name right now. Check your connection and try again.",
               "Non riesco a cambiare il nome adesso. Controlla la connessione e riprova.");
    /// <summary>
    /// The second sentence promises that the game was left unchanged. It should only be shown where
    /// that promise holds.
    /// </summary>
    public static string IntegrityFailed =>
        Lang.T("Integrity check failed. The game wasn't changed; try the download again.",
               "Controllo integrità fallito. Il gioco non è stato modificato; riprova il download.");
    public static string UnsafeRedirect => Lang.T("Unsafe update redirect.", "Redirect aggiornamento non sicuro.");
    public static string DownloadTooLarge => Lang.T("The downloaded file is larger than expected.", "Il file scaricato supera la dimensione prevista.");
    public static string InvalidFileSizeOrHash => Lang.T("Invalid file size or fingerprint.", "Dimensione o impronta file non valida.");
    public static string HttpsRequired => Lang.T("Updates must use HTTPS.", "Gli aggiornamenti devono usare HTTPS.");
    public static string InvalidResumeResponse => Lang.T("Invalid response when resuming the download.", "Risposta di ripresa del download non valida.");
    public static string WrongFileResponse => Lang.T("The server didn't answer with the requested file.", "Il server non ha risposto con il file richiesto.");
    /// <summary>
    /// This text and DownloadStalled both tell the user that a retry resumes the download rather
    /// than restarting it, unlike the plain failures around them.
    /// </summary>
    public static string DownloadInterrupted => Lang.T("Download interrupted. Retry to resume it.", "Download interrotto. Riprova per riprenderlo.");
    public static string UpdateServerTimeout =>
        Lang.T("The update server isn't responding. Try again shortly.",
               "Il server degli aggiornamenti non risponde. Riprova tra poco.");
    public static string DownloadStalled =>
        Lang.T("The download hasn't received data for too long. Retry to resume it.",
               "Il download non riceve dati da troppo tempo. Riprova per riprenderlo.");
    /// <summary>
    /// The three BuildVersion texts are lowercase, with no final stop. That is the shape the detail
    /// slot of LocateIncomplete takes inside its parentheses. The backslashes are escaped, so the
    /// user sees a single backslash between folder names.
    /// </summary>
    public static string BuildVersionMissing =>
        Lang.T("the file Engine\\Build\\Build.version is missing", "manca il file Engine\\Build\\Build.version");
    public static string BuildVersionUnreadable =>
        Lang.T("Engine\\Build\\Build.version can't be read", "Engine\\Build\\Build.version non è leggibile");
    public static string BuildVersionNoVersion =>
        Lang.T("Engine\\Build\\Build.version doesn't state the version", "Engine\\Build\\Build.version non indica la versione");
    // Locating the game folder.
    public static string LocateNeedFullPath =>
        Lang.T("Choose a folder on this PC with a full path.", "Scegli una cartella del PC con un percorso completo.");
    public static string LocateNetworkPath =>
        Lang.T("Choose a folder on a drive of this PC: network folders aren't supported.",
               "Scegli una cartella su un disco di questo PC: le cartelle di rete non sono supportate.");
    public static string LocateInvalidPath =>
        Lang.T("The chosen path isn't valid. Choose another folder.", "Il percorso scelto non è valido. Scegli un'altra cartella.");
    public static string LocateSelectionMissing =>
        Lang.T("The chosen folder no longer exists. Choose the game folder again.", "La cartella scelta non esiste più. Scegli di nuovo la cartella del gioco.");
    /// <summary>
    /// Both interpolation holes are strings: the changelist goes through Inv, and root is used as
    /// given. The result therefore does not depend on the current culture. Example: root
    /// "D:\Games\FN" with changelist 12345 gives "Fortnite 32.11 (CL 12345) recognised in
    /// D:\Games\FN.".
    /// </summary>
    public static string LocateRecognised(string root, long changelist) =>
        Lang.T($"Fortnite 32.11 (CL {Inv(changelist)}) recognised in {root}.",
               $"Fortnite 32.11 (CL {Inv(changelist)}) riconosciuto in {root}.");
    /// <summary>
    /// LocateBeside, LocateFromSubfolder and LocateFound each end with a full stop. This lets
    /// LocateCopies or LocateUnknownExecutable be appended to any of them directly.
    /// </summary>
    public static string LocateBeside(string root) =>
        Lang.T("Found Fortnite 32.11 in " + root + ", next to the chosen folder.",
               "Trovato Fortnite 32.11 in " + root + ", accanto alla cartella scelta.");
    public static string LocateFromSubfolder(string root) =>
        Lang.T("Found Fortnite 32.11 in " + root + ". You chose one of its subfolders: I'll use the game's main folder.",
               "Trovato Fortnite 32.11 in " + root + ". Avevi scelto una sua sottocartella: uso la cartella principale del gioco.");
    public static string LocateFound(string root) =>
        Lang.T("Found Fortnite 32.11 in " + root + ".", "Trovato Fortnite 32.11 in " + root + ".");
    public static string LocateCopies(int count) =>
        Lang.T(" I found " + Inv(count) + " copies of 32.11: I'll use this one.",
               " Ho trovato " + Inv(count) + " copie della 32.11: uso questa.");
    /// <summary>
    /// Also begins with a space, so it can follow one of the "Found" sentences in the same way as
    /// LocateCopies.
    /// </summary>
    public static string LocateUnknownExecutable =>
        Lang.T(" The executable isn't one I recognise: I'll check it during the patch.",
               " L'eseguibile non è tra quelli riconosciuti: lo controllo durante la patch.");
    /// <summary>
    /// The changelist is the expected one, formatted by Inv, while found is whatever text the
    /// caller gives for the version it saw. Example: changelist 12345, root "E:\FN" and found "CL
    /// 999" read "...: E:\FN has CL 999. Choose the 32.11 folder...".
    /// </summary>
    public static string LocateWrongVersion(long changelist, string root, string found) =>
        Lang.T($"I found Fortnite, but not version 32.11 (CL {Inv(changelist)}): {root} has {found}. Choose the 32.11 folder, or install it with Norrinix.",
               $"Ho trovato Fortnite ma non è la versione 32.11 (CL {Inv(changelist)}): in {root} c'è {found}. Scegli la cartella della 32.11, oppure installala con Norrinix.");
    /// <summary>
    /// detail is placed inside parentheses with no punctuation added. A lowercase fragment such as
    /// BuildVersionMissing reads naturally there: "...is incomplete (the file
    /// Engine\Build\Build.version is missing).".
    /// </summary>
    public static string LocateIncomplete(string root, string detail) =>
        Lang.T($"I found Fortnite in {root}, but the folder is incomplete ({detail}). Extract the whole archive again, or install the game with Norrinix.",
               $"Ho trovato Fortnite in {root}, ma la cartella è incompleta ({detail}). Estrai di nuovo tutto l'archivio, oppure installa il gioco con Norrinix.");
    public static string LocateScanLimit(int scanned) =>
        Lang.T("I checked " + Inv(scanned) + " folders without finding Fortnite 32.11. Choose a folder closer to the game: the one containing FortniteGame, Cloud and Engine, or the one you extracted it into.",
               "Ho controllato " + Inv(scanned) + " cartelle senza trovare Fortnite 32.11. Scegli una cartella più vicina al gioco: quella che contiene FortniteGame, Cloud ed Engine o quella in cui l'hai estratto.");
    /// <summary>
    /// The depth "up to 3 levels" is written into both strings as text. It has to be edited in both
    /// variants if the search depth it describes changes.
    /// </summary>
    public static string LocateNotFound =>
        Lang.T("Fortnite 32.11 isn't in this folder or its subfolders (up to 3 levels). Choose the folder containing FortniteGame, Cloud and Engine, or the one you extracted it into.",
               "Fortnite 32.11 non è in questa cartella né nelle sue sottocartelle (fino a 3 livelli). Scegli la cartella che contiene FortniteGame, Cloud ed Engine o quella in cui l'hai estratto.");
    /// <summary>
    /// Builds one long message from two or three Lang.T calls. misplaced is where the Shared were
    /// found. inGameIas is where the ias folder would land inside the game folder. folderName,
    /// destination and expected describe the other option, moving the folder next to the game.
    /// destinationTaken adds a warning about a clashing folder.
    /// </summary>
    public static string MisplacedShared(string misplaced, string inGameIas, string folderName, string destination,
                                         string expected, bool destinationTaken)
    {
        // Every fragment of the opening part ends with a space. This lets the optional warning and
        // the closing sentence be concatenated without adjusting punctuation. The same six holes
        // appear in both variants.
        var text = Lang.T("I found the Shared in " + misplaced + ", but the game doesn't read them from there. "
               + "Close any Shared download that is running and pick one of two fixes: "
               + $"move the ias folder in {misplaced} into the game folder (it becomes {inGameIas}), "
               + $"or move the {folderName} folder into {destination} (next to the game folder: {expected}). "
               + "Then choose the game folder again. ",
               "Ho trovato gli Shared in " + misplaced + ", ma il gioco non li legge da lì. "
               + "Chiudi l'eventuale download degli Shared e scegli una delle due soluzioni: "
               + $"sposta la cartella ias che si trova in {misplaced} dentro la cartella del gioco (diventa {inGameIas}), "
               + $"oppure sposta la cartella {folderName} dentro {destination} (accanto alla cartella del gioco: {expected}). "
               + "Poi scegli di nuovo la cartella del gioco. ");
        // Only when destinationTaken is true does the warning about an existing folderName folder
        // in destination sit between the instructions and the closing reassurance. Otherwise the
        // text goes straight to the closing sentence.
        if (destinationTaken)
            text += Lang.T(destination + " already has a " + folderName + " folder without Shared: for the second fix, rename it first. ",
                           $"In {destination} c'è già una cartella {folderName} senza Shared: con la seconda soluzione rinominala prima. ");
        // The closing sentence has no trailing space, so the message ends cleanly. Each of the
        // calls reads the language on its own, so the pieces are joined as returned.
        return text + Lang.T("No need to download them again: files already there are recognised and only the missing ones are downloaded.",
                             "Non serve riscaricarli: i file già presenti vengono riconosciuti e si scaricano solo quelli mancanti.");
    }
    /// <summary>
    /// Unlike the download errors below, this text blames the launcher version rather than the
    /// network, and points the user to updating Norrinix.
    /// </summary>
    public static string GameDownloadNotInThisVersion =>
        Lang.T("Game download isn't available yet in this launcher version. Update Norrinix and try again.",
               "Il download del gioco non è ancora disponibile in questa versione del launcher. Aggiorna Norrinix e riprova.");
    public static string GameListTooLarge =>
        Lang.T("Invalid list of game files: too large.", "Elenco dei file del gioco non valido: troppo grande.");
    public static string GameListMismatch =>
        Lang.T("The downloaded list of game files doesn't match the expected one. Try again later.",
               "L'elenco dei file del gioco scaricato non corrisponde a quello atteso. Riprova più tardi.");
    public static string GameListDownloadFailed =>
        Lang.T("I can't download the list of game files. Check your connection and try again.",
               "Non riesco a scaricare l'elenco dei file del gioco. Controlla la connessione e riprova.");
    /// <summary>
    /// This text asks the user to close Fortnite before a download or repair.
    /// CloseFortniteBeforeVerify is the counterpart for verifying and updating files.
    /// </summary>
    public static string CloseFortniteBeforeDownload =>
        Lang.T("Close Fortnite before downloading or repairing the game.",
               "Chiudi Fortnite prima di scaricare o riparare il gioco.");
    public static string SelectGameFolder => Lang.T("Select the game folder.", "Seleziona la cartella del gioco.");
    public static string RealFolderWithoutLinks =>
        Lang.T("Choose a real folder, without directory links.", "Scegli una cartella reale, senza collegamenti di directory.");
    public static string AlreadyDownloadingElsewhere =>
        Lang.T("The game is already downloading in another Norrinix window.",
               "Il gioco è già in download in un'altra finestra di Norrinix.");
    public static string BuildNotDownloadable =>
        Lang.T("The game build isn't available for download. Try again later.",
               "La build del gioco non è disponibile per il download. Riprova più tardi.");
    public static string PathHasLink => Lang.T("The path contains a link that isn't allowed.", "Il percorso contiene un collegamento non consentito.");
    /// <summary>
    /// Reports the missing space on a volume as a decimal figure. Example: volume "D" and needBytes
    /// 12,345,678,901 give "Not enough space on D: you need 12.3 GB free." in a culture that uses a
    /// point as decimal separator.
    /// </summary>
    public static string DiskFull(string volume, long needBytes)
    {
        // Adds a colon only when one is missing: "D" becomes "D:" and "D:" stays "D:". An empty
        // volume yields ":". A null volume throws a NullReferenceException from EndsWith before
        // any text is built.
        var where = volume + (volume.EndsWith(':') ? "" : ":");
        // The division is in double, and 1e9 makes GB decimal gigabytes, not 2^30 bytes. The "0.0"
        // format keeps exactly one decimal, rounded: 12,345,678,901 bytes gives 12.3, and
        // 40,000,000 bytes gives 0.0. Lang.Culture picks the separator, so the result may read
        // "12,3".
        var need = (needBytes / 1e9).ToString("0.0", Lang.Culture);
        // No punctuation follows {where} in either variant. The colon ensured above doubles as the
        // separator between the volume and the rest of the sentence.
        return Lang.T($"Not enough space on {where} you need {need} GB free.",
                      $"Spazio insufficiente su {where} servono {need} GB liberi.");
    }
    public static string GameFolderAccessDenied =>
        Lang.T("Access to the game folder was denied. Choose another folder or check the permissions.",
               "Accesso negato alla cartella del gioco. Scegli un'altra cartella o controlla i permessi.");
    public static string GameFolderPathTooLong =>
        Lang.T("The game folder path is too long. Choose a shorter one, for example D:\\Norrinix.",
               "Il percorso della cartella del gioco è troppo lungo. Scegli una cartella più corta, ad esempio D:\\Norrinix.");
    public static string GameFolderWriteError => Lang.T("Write error in the game folder. Try again.", "Errore di scrittura nella cartella del gioco. Riprova.");
    // Why a list of game files was rejected; the reasons below fill in GameListInvalid.
    public static string GameListInvalid(string reason) => Lang.T("Invalid list of game files: " + reason + ".", "Elenco dei file del gioco non valido: " + reason + ".");
    /// <summary>
    /// The reason texts are lowercase with no final stop because GameListInvalid wraps them.
    /// GameListInvalid(ManifestReasonSize) reads "Invalid list of game files: size.". Passing
    /// ManifestReasonTooLarge gives the same English sentence as GameListTooLarge.
    /// </summary>
    public static string ManifestReasonTooLarge => Lang.T("too large", "troppo grande");
    public static string ManifestReasonNotGzip => Lang.T("not a valid gzip file", "non è un file gzip valido");
    public static string ManifestReasonStructure => Lang.T("structure", "struttura");
    public static string ManifestReasonRepeatedField => Lang.T("repeated field", "campo ripetuto");
    public static string ManifestReasonInvalidJson => Lang.T("invalid JSON", "JSON non valido");
    public static string ManifestReasonUnknownFormat => Lang.T("unknown format", "formato sconosciuto");
    /// <summary>
    /// In the English variant the reason is "build name", while the Italian one says only "build".
    /// Both still fill the same slot of GameListInvalid.
    /// </summary>
    public static string ManifestReasonBuild => Lang.T("build name", "build");
    public static string ManifestReasonFolder => Lang.T("folder", "cartella");
    public static string ManifestReasonBaseAddress => Lang.T("base address", "indirizzo di base");
    public static string ManifestReasonDate => Lang.T("date", "data");
    public static string ManifestReasonMissingFields => Lang.T("missing fields", "campi mancanti");
    public static string ManifestReasonTotals => Lang.T("totals", "totali");
    public static string ManifestReasonDuplicatePaths => Lang.T("duplicate paths", "percorsi duplicati");
    public static string ManifestReasonFileAndFolder => Lang.T("file and folder with the same name", "file e cartella con lo stesso nome");
    public static string ManifestReasonFileList => Lang.T("file list", "elenco dei file");
    public static string ManifestReasonTooManyFiles => Lang.T("too many files", "troppi file");
    public static string ManifestReasonEntry => Lang.T("entry", "voce");
    public static string ManifestReasonUnsafePath => Lang.T("unsafe path", "percorso non sicuro");
    public static string ManifestReasonSize => Lang.T("size", "dimensione");
    public static string ManifestReasonFingerprint => Lang.T("fingerprint", "impronta");
    public static string ManifestReasonFieldType => Lang.T("field type", "tipo di campo");
    public static string ManifestReasonNumber => Lang.T("number", "numero");
    /// <summary>
    /// The progress texts here and below end in a single ellipsis character, not three dots. New
    /// progress messages should use the same character so they look alike.
    /// </summary>
    public static string CheckingGamePatch => Lang.T("Checking the game patch…", "Controllo la patch del gioco…");
    public static string CopyNotSupportedSelectFolder =>
        Lang.T("This copy doesn't match the supported 32.11 build. Select the correct game folder.",
               "Questa copia non corrisponde alla build 32.11 supportata. Seleziona la cartella corretta del gioco.");
    public static string FileChangedDuringPreparation => Lang.T("A game file changed during preparation. Try again.", "Un file del gioco è cambiato durante la preparazione. Riprova.");
    public static string UpdatePathInvalid => Lang.T("Invalid update path.", "Percorso aggiornamento non valido.");
    public static string UpdatePathUnsafe => Lang.T("Unsafe update path.", "Percorso aggiornamento non sicuro.");
    public static string UpdateTouchesReservedFolder => Lang.T("The update tries to change a reserved folder.", "L'aggiornamento tenta di modificare una cartella riservata.");
    public static string FileOutsideGameFolder => Lang.T("The file is outside the game folder.", "Il file esce dalla cartella del gioco.");
    public static string CloseFortniteBeforeVerify => Lang.T("Close Fortnite before verifying or updating files.", "Chiudi Fortnite prima di verificare o aggiornare i file.");
    public static string CheckingFortniteVersion => Lang.T("Checking the Fortnite version…", "Verifico la versione di Fortnite…");
    /// <summary>
    /// This text tells the user to use Verify and repair in Settings. CopyNotSupportedSelectFolder
    /// above only asks for another folder.
    /// </summary>
    public static string CopyNotSupportedRepair =>
        Lang.T("This copy of the game doesn't match the supported 32.11 build. Open Settings and press Verify and repair, or choose another game folder.",
               "Questa copia del gioco non corrisponde alla build 32.11 supportata. Apri Impostazioni e premi Verifica e ripara, oppure scegli un'altra cartella del gioco.");
    /// <summary>
    /// file is inserted verbatim in both variants. Example: Verifying("a.pak") gives "Verifying
    /// a.pak…". The same pattern holds for Downloading below.
    /// </summary>
    public static string Verifying(string file) => Lang.T("Verifying " + file + "…", "Verifico " + file + "…");
    public static string PreparingOriginalBuild => Lang.T("Preparing the original build for Norrinix…", "Preparo la build originale per Norrinix…");
    public static string Downloading(string file) => Lang.T("Downloading " + file + "…", "Scarico " + file + "…");
    public static string UpdateVerified => Lang.T("Update verified", "Aggiornamento verificato");
    public static string FortniteOpenedDuringDownload => Lang.T("Fortnite was opened during the download. Close it and press Retry.", "Fortnite è stato aperto durante il download. Chiudilo e premi Riprova.");
    /// <summary>
    /// The second sentence states that no update was applied. It suits the case where the change is
    /// noticed before any file is written.
    /// </summary>
    public static string GameFileChangedDuringDownload =>
        Lang.T("The game file changed during the download. I didn't apply any update: run the check again.",
               "Il file del gioco è cambiato durante il download. Non ho applicato alcun aggiornamento: ripeti la verifica.");
    public static string FortniteOpenedDuringCheck => Lang.T("Fortnite was opened during the check. Close it and press Retry.", "Fortnite è stato aperto durante la verifica. Chiudilo e premi Riprova.");
    public static string ApplyingVerifiedFiles => Lang.T("Applying the verified files…", "Applico i file verificati…");
    public static string UpdateManifestInvalid => Lang.T("Invalid update manifest.", "Manifesto degli aggiornamenti non valido.");
    public static string PreparationDescriptionInvalid => Lang.T("Invalid game preparation description.", "Descrizione della preparazione del gioco non valida.");
    public static string ManifestDuplicatePaths => Lang.T("The manifest contains duplicate paths.", "Il manifesto contiene percorsi duplicati.");
    public static string BaseGameNotOverwritable => Lang.T("A patch can't overwrite the base game.", "Il gioco base non può essere sovrascritto da una patch.");
    public static string RecoveryUnreadable => Lang.T("Update recovery data can't be read.", "Recupero aggiornamento non leggibile.");
    public static string BackupInvalid => Lang.T("Invalid backup.", "Backup non valido.");
    public static string BackupUnavailable => Lang.T("Update backup unavailable; automatic recovery stopped.", "Backup aggiornamento non disponibile; recupero automatico interrotto.");
    public static string CheckingLauncherUpdates => Lang.T("Checking for Norrinix updates…", "Controllo gli aggiornamenti di Norrinix…");
    /// <summary>
    /// LocalFormat.Status is called once per variant with the same status, so both languages show
    /// the same code inside "(HTTP ...)".
    /// </summary>
    public static string LauncherUpdateCheckFailed(int status) =>
        Lang.T("I can't check for Norrinix updates (HTTP " + LocalFormat.Status(status) + ").",
               "Non riesco a controllare gli aggiornamenti di Norrinix (HTTP " + LocalFormat.Status(status) + ").");
    public static string UpdateDescriptionTooLarge => Lang.T("Update description too large.", "Descrizione aggiornamento troppo grande.");
    /// <summary>
    /// version is inserted as given, with no formatting. Example: "1.4.0" gives "Updating Norrinix
    /// to version 1.4.0…".
    /// </summary>
    public static string UpdatingLauncherTo(string version) => Lang.T("Updating Norrinix to version " + version + "…", "Aggiorno Norrinix alla versione " + version + "…");
    public static string UpdateAddressChanged => Lang.T("The update changed address.", "L'aggiornamento ha cambiato indirizzo.");
    public static string UpdateSizeInvalid => Lang.T("Invalid update size.", "Dimensione aggiornamento non valida.");
    /// <summary>
    /// Several update errors come in two forms: a bare one, such as UpdateIntegrityInvalid, and one
    /// that adds "Keeping the current version". Pick the form that matches whether the running
    /// version stays in place.
    /// </summary>
    public static string UpdateIntegrityKeepCurrent => Lang.T("Invalid update integrity. Keeping the current version.", "Integrità aggiornamento non valida. Mantengo la versione attuale.");
    public static string UpdateHelperDamaged => Lang.T("The update helper is damaged.", "Il programma di aggiornamento non è integro.");
    public static string UpdateStartFailed => Lang.T("I can't start the update.", "Non riesco ad avviare l'aggiornamento.");
    public static string UpdateFolderProtected =>
        Lang.T("The update can't be applied in this folder. Download the new version or move Norrinix to a personal folder.",
               "L'aggiornamento non può essere applicato in questa cartella. Scarica la nuova versione o sposta Norrinix in una cartella personale.");
    public static string UpdateHelperNotResponding => Lang.T("The update helper isn't responding. Keeping this version.", "Il programma di aggiornamento non risponde. Mantengo questa versione.");
    public static string LauncherToUpdateMissing => Lang.T("Launcher to update not found.", "Launcher da aggiornare non trovato.");
    public static string DownloadedUpdateFailedCheck => Lang.T("The downloaded update failed verification.", "L'aggiornamento scaricato non supera la verifica.");
    public static string UpdateCopyDamaged => Lang.T("The copy of the update is damaged.", "La copia dell'aggiornamento non è integra.");
    public static string UpdateDescriptionInvalid => Lang.T("Invalid update description.", "Descrizione aggiornamento non valida.");
    public static string UpdateIntegrityInvalid => Lang.T("Invalid update integrity.", "Integrità aggiornamento non valida.");
    public static string UpdateSignatureMalformed => Lang.T("Invalid update signature.", "Firma aggiornamento non valida.");
    public static string SignatureNotRecognised => Lang.T("Signature not recognised.", "Firma non riconosciuta.");
    public static string UpdateSignatureInvalid => Lang.T("The update signature isn't valid. Keeping the current version.", "La firma dell'aggiornamento non è valida. Mantengo la versione attuale.");
    public static string UpdateAddressNotAllowed => Lang.T("Update address not allowed.", "Indirizzo aggiornamento non autorizzato.");
    public static string UpdatePathNotAllowed => Lang.T("Update path not allowed.", "Percorso aggiornamento non autorizzato.");
    public static string UpdateVersionInvalid => Lang.T("Invalid update version.", "Versione aggiornamento non valida.");
    public static string FolderLinksNotSupported => Lang.T("Folder links aren't supported for the update.", "I collegamenti di cartella non sono supportati per l'aggiornamento.");
    public static string UpdateConfirmationInvalid => Lang.T("Invalid update confirmation.", "Conferma aggiornamento non valida.");
    public static string UpdaterInvalidParameters => Lang.T("Invalid update parameters.", "Parametri aggiornamento non validi.");
    public static string UpdaterDownloadDamaged => Lang.T("Downloaded file is damaged.", "File scaricato non integro.");
    public static string UpdaterVersionMismatch => Lang.T("The downloaded file's version doesn't match the signed one.", "La versione del file scaricato non coincide con quella firmata.");
    public static string UpdaterTargetNotNorrinix => Lang.T("The target file isn't Norrinix.", "Il file di destinazione non è Norrinix.");
    public static string UpdaterCurrentVersionUnreadable => Lang.T("Current version can't be read.", "Versione corrente non leggibile.");
    public static string UpdaterParentNotRecognised => Lang.T("Original launcher not recognised.", "Launcher originale non riconosciuto.");
    public static string UpdaterFortniteRunning => Lang.T("Fortnite is running.", "Fortnite è in esecuzione.");
    /// <summary>
    /// These are codes, not display text. UpdaterFailure compares them with ordinal, case-sensitive
    /// string matching, so "Failed" or "failed " match nothing. They are const so they can serve as
    /// constant patterns in that switch. A null or unknown code falls to the discard arm and
    /// returns null instead of throwing.
    /// </summary>
    public static class UpdaterFailureCode
    {
        public const string ProtectedFolder = "protected_folder";
        public const string Failed = "failed";
        public const string ApplyFailed = "apply_failed";
        public const string StartFailed = "start_failed";
    }

    /// <summary>
    /// Why an update couldn't be applied, for the message the launcher shows when
    /// it comes back. Null for a code it doesn't know about.
    /// </summary>
    public static string? UpdaterFailure(string code) => code switch
    {
        UpdaterFailureCode.ProtectedFolder => Lang.T(
            "This folder doesn't allow automatic updates. Move Norrinix to a personal folder or download the new version.",
            "Questa cartella non permette l'aggiornamento automatico. Sposta Norrinix in una cartella personale o scarica la nuova versione."),
        UpdaterFailureCode.Failed => Lang.T(
            "Norrinix couldn't be updated. The previous version was kept.",
            "Non è stato possibile aggiornare Norrinix. La versione precedente è stata conservata."),
        UpdaterFailureCode.ApplyFailed => Lang.T(
            "The update failed. The previous version was kept; if the folder is protected, move Norrinix to a personal folder or download the new version.",
            "L'aggiornamento non è riuscito. La versione precedente è stata conservata; se la cartella è protetta, sposta Norrinix in una cartella personale o scarica la nuova versione."),
        UpdaterFailureCode.StartFailed => Lang.T(
            "The new version didn't start. The previous version was restored.",
            "La nuova versione non si è avviata. È stata ripristinata la versione precedente."),
        _ => null
    };
    /// <summary>
    /// Unlike most texts here, this one gives no advice and no next step.
    /// </summary>
    public static string DataFolderUnavailable => Lang.T("Data folder unavailable.", "Cartella dei dati non disponibile.");
    public static string UpdateGameComponents => Lang.T("Update the game components: press Verify and repair in Settings.", "Aggiorna i componenti del gioco: premi Verifica e ripara nelle impostazioni.");
    public static string FortniteAlreadyRunning => Lang.T("Fortnite is already running.", "Fortnite è già in esecuzione.");
    /// <summary>
    /// The wording treats missing package components as a launcher that is not ready yet, not as an
    /// error the user made. UpdateGameComponents above is the text that sends the user to Verify
    /// and repair.
    /// </summary>
    public static string LaunchComponentsMissing =>
        Lang.T("Launching the game isn't ready yet. Some package components are missing.",
               "L'avvio del gioco è in preparazione. Mancano alcuni componenti del pacchetto.");
    public static string SharedMissingBeforePlay => Lang.T("Some Shared are missing. Finish the download before playing.", "Mancano alcuni Shared. Completa il download prima di giocare.");
    /// <summary>
    /// The text asks the user to close the other launch before continuing. LocalConnectionFailed
    /// below is the separate wording for a local connection that does not start at all.
    /// </summary>
    public static string LocalConnectionInUse =>
        Lang.T("Another Fortnite launch is using the local connection. Close it before continuing.",
               "Un altro avvio di Fortnite sta usando la connessione locale. Chiudilo prima di continuare.");
    /// <summary>
    /// The city name is fixed text in both variants ("Milan" and "Milano") and is not taken from
    /// any setting.
    /// </summary>
    public static string ConnectingToMilan => Lang.T("Setting up the connection to Milan…", "Preparo la connessione a Milano…");
    public static string LocalConnectionFailed => Lang.T("The local connection failed to start.", "La connessione locale non è riuscita ad avviarsi.");
    public static string ConnectionNotResponding => Lang.T("The connection isn't responding. Try again shortly.", "La connessione non risponde. Riprova tra poco.");
    /// <summary>
    /// Unlike FortniteAlreadyRunning and UpdaterFortniteRunning, which report why something was
    /// refused, this text announces a successful start.
    /// </summary>
    public static string FortniteRunning => Lang.T("Fortnite is running. Have a good game!", "Fortnite è in esecuzione. Buona partita!");
    /// <summary>
    /// The text points the user to a report in the game's runtime folder but gives no path, so it
    /// relies on the user finding that folder.
    /// </summary>
    public static string FortniteStartIncomplete =>
        Lang.T("Fortnite didn't finish starting. See the report in the game's runtime folder.",
               "L'avvio di Fortnite non è stato completato. Consulta il resoconto nella cartella runtime del gioco.");
}
