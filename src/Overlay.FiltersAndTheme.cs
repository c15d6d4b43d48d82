/*
 * Supplies the Portuguese and German strings, screens incoming chat lines, chooses colours, keeps
 * the message list within limits, and themes the settings window. AddEuropeanLanguages fills a
 * shared lookup whose keys are a language prefix joined to the English text. Each ChatLine goes
 * through ShouldPopup and AcceptMessage, and both read the toggles and account folder on c. The
 * colour helpers turn the stored hex strings into colours and fall back to Hsb values when a
 * string is not valid. PruneHidden, TrimMessages and LayoutMessages work on row panels in
 * messages, where child 0 of each row is not a message and children 1 onwards are TextBlocks
 * tagged with their ChatLine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;

public partial class Overlay : Window
{
    /// <summary>
    /// Each table row holds the English text, then pt-BR, then de. Keys take the form "pt-BR|" or
    /// "de|" followed by the English text. Because Dictionary.Add is used, a key already in result,
    /// or an English text repeated in the table, throws ArgumentException.
    /// </summary>
    static void AddEuropeanLanguages(Dictionary<string, string> result)
    {
        // Order: pt-BR, de
        var t = new[,] {
            { "Version {0} is available. Download and update? The app will restart automatically.", "A versão {0} está disponível. Baixar e atualizar? O aplicativo será reiniciado automaticamente.", "Version {0} ist verfügbar. Herunterladen und aktualisieren? Die App startet automatisch neu." },
            { "Downloading…", "Baixando…", "Download…" },
            { "Updating…", "Atualizando…", "Aktualisierung…" },
            { "Update could not be completed. Your current app is kept. Check your connection and folder write permissions, then try again.", "Não foi possível concluir a atualização. Seu aplicativo atual foi mantido. Verifique a conexão e a permissão de gravação da pasta e tente novamente.", "Die Aktualisierung konnte nicht abgeschlossen werden. Ihre bisherige App bleibt erhalten. Prüfen Sie die Verbindung und Schreibrechte des Ordners und versuchen Sie es erneut." },
            { "Unable to check for updates. Please try again later; the update service may not be configured yet.", "Não foi possível verificar atualizações. Tente novamente mais tarde; o serviço pode ainda não estar configurado.", "Updates können nicht geprüft werden. Versuchen Sie es später erneut; der Update-Dienst ist möglicherweise noch nicht eingerichtet." },
            { "Hide sharing items notice", "Ocultar avisos de compartilhamento de itens", "Hinweise zum Teilen von Gegenständen ausblenden" },
            { "Multi-Person", "Várias pessoas", "Mehrpersonen" },
            { "Select groups to hide. Changes apply immediately.", "Selecione os grupos a ocultar. As alterações são aplicadas imediatamente.", "Wählen Sie die auszublendenden Gruppen. Änderungen gelten sofort." },
            { "Loading groups…", "Carregando grupos…", "Gruppen werden geladen…" },
            { "Multi-Person Chat", "Chat com várias pessoas", "Mehrpersonenchat" },
            { "Blocklist", "Lista de bloqueio", "Blockliste" },
            { "Select conversations to hide. Changes apply immediately.", "Selecione as conversas a ocultar. As alterações são aplicadas imediatamente.", "Wählen Sie die auszublendenden Unterhaltungen. Änderungen gelten sofort." },
            { "Cannot read the chat log folder.", "Não foi possível ler a pasta de registros de chat.", "Der Chatprotokollordner kann nicht gelesen werden." },
            { "No conversations of this type found yet.", "Nenhuma conversa deste tipo encontrada ainda.", "Noch keine Unterhaltungen dieses Typs gefunden." },
            { "If chat messages do not appear…", "Se as mensagens não aparecerem…", "Wenn Chatnachrichten nicht erscheinen…" },
            { "Timed messages fade into an icon.", "As mensagens desaparecem e viram um ícone após o tempo definido.", "Nach Ablauf der Zeit werden Nachrichten ausgeblendet und zu einem Symbol." },
            { "Notice", "Avisos do sistema", "Systemhinweise" },
            { "Check for updates", "Verificar atualizações", "Nach Updates suchen" },
            { "Checking…", "Verificando…", "Prüfen…" },
            { "You have the latest version.", "Você tem a versão mais recente.", "Sie haben die neueste Version." },
            { "Version ", "Versão ", "Version " },
            { " is available. Open the download page?", " disponível. Abrir a página de download?", " ist verfügbar. Downloadseite öffnen?" },
            { "Unable to check for updates. Please try again later.", "Não foi possível verificar atualizações. Tente novamente mais tarde.", "Updates können nicht geprüft werden. Bitte versuchen Sie es später erneut." },
            { "Nearby Chat Message Color", "Cor do chat local", "Textfarbe lokaler Chat" },
            { "Group Chat Message Color", "Cor do chat de grupo", "Textfarbe Gruppenchat" },
            { "Group Notice Message Color", "Cor dos avisos de grupo", "Textfarbe Gruppenmitteilungen" },
            { "IM Message Color", "Cor das mensagens IM", "Textfarbe IM" },
            { "Notice Message Color", "Cor dos avisos do sistema", "Textfarbe Systemhinweise" },
            { "Background color", "Cor de fundo", "Hintergrundfarbe" },
            { "Please choose the chat log folder named \"name_lastname\" or \"name lastname\"", "Escolha a pasta de chat chamada name_lastname ou name lastname.", "Wählen Sie den Chatprotokollordner namens name_lastname oder name lastname." },
            { "must enable", "deve ativar", "müssen" },
            { "must set", "deve selecionar", "müssen" },
            { "About", "Sobre", "Über" },
            { "Custom sec", "Seg. personal.", "Eigene Sek." },
            { "Enter a positive whole number of seconds.", "Insira um número inteiro positivo de segundos.", "Geben Sie eine positive ganze Anzahl Sekunden ein." },
            { "Group Chat", "Chat de grupo", "Gruppenchat" },
            { "Group Notice", "Aviso de grupo", "Gruppenmitteilung" },
            { "No license found. Please click the Register button on your license HUD, and choose the folder again", "Licença não encontrada. Clique em Register no HUD de licença e selecione a pasta novamente.", "Keine Lizenz gefunden. Klicken Sie im Lizenz-HUD auf Register und wählen Sie den Ordner erneut." },
            { "Hide login / logout notices", "Ocultar avisos de login / logout", "Anmelde- / Abmeldehinweise ausblenden" },
            { "Chat log folder", "Pasta de registros de chat", "Chatprotokollordner" },
            { "Messages and notices", "Mensagens e avisos", "Nachrichten und Hinweise" },
            { "For Nearby Chat, you must enable Save nearby chat transcript in SL viewer Preferences → Privacy → Logs & Transcripts.", "Para o chat local, você deve ativar Save nearby chat transcript em SL viewer Preferences → Privacy → Logs & Transcripts.", "Für den lokalen Chat müssen Sie aktivieren: Save nearby chat transcript unter SL viewer Preferences → Privacy → Logs & Transcripts." },
            { "Chat Overlay Settings", "Configurações do Chat Overlay", "Chat Overlay – Einstellungen" },
            { "Done", "Concluir", "Fertig" },
            { "Preferences", "Preferências", "Einstellungen" },
            { "Language", "Idioma", "Sprache" },
            { "Find your log folder in SL viewer Preferences → Network & Files → Directories → Conversation logs and transcripts location.", "Veja sua pasta em SL viewer Preferences → Network & Files → Directories → Conversation logs and transcripts location.", "Den Ordner finden Sie unter SL viewer Preferences → Network & Files → Directories → Conversation logs and transcripts location." },
            { "After a name change, click Register on your license HUD to update your registration, then choose your new folder again.", "Após mudar de nome, clique em Register no HUD de licença para atualizar seu registro. Depois, selecione sua nova pasta novamente.", "Nach einer Namensänderung klicken Sie auf Register im Lizenz-HUD, um die Registrierung zu aktualisieren. Wählen Sie danach Ihren neuen Ordner erneut aus." },
            { "Choose your chat log folder in Settings to unlock.", "Selecione sua pasta de registros nas configurações para desbloquear.", "Wählen Sie Ihren Chatprotokollordner in den Einstellungen zum Freischalten." },
            { "Choose your chat log folder to unlock.", "Selecione sua pasta de registros para desbloquear.", "Wählen Sie Ihren Chatprotokollordner zum Freischalten." },
            { "License active (offline)", "Licença ativa (offline)", "Lizenz aktiv (offline)" },
            { "Checking license…", "Verificando licença…", "Lizenz wird geprüft…" },
            { "No license found or server unavailable. Click Register on your license HUD, then choose the folder again.", "Licença não encontrada ou servidor indisponível. Clique em Register no HUD de licença para registrar e selecione a pasta novamente.", "Keine Lizenz gefunden oder Server nicht erreichbar. Klicken Sie auf Register im Lizenz-HUD und wählen Sie den Ordner erneut." },
            { "License", "Licença", "Lizenz" },
            { "Choose chat log folder", "Selecionar pasta de registros", "Chatprotokollordner auswählen" },
            { "Hide received item notices", "Ocultar avisos de itens recebidos", "Hinweise zu erhaltenen Gegenständen ausblenden" },
            { "Hide declined item notices", "Ocultar avisos de itens recusados", "Hinweise zu abgelehnten Gegenständen ausblenden" },
            { "Hide outgoing payment notices", "Ocultar avisos de pagamentos enviados", "Hinweise zu gesendeten Zahlungen ausblenden" },
            { "Hide incoming payment notices", "Ocultar avisos de pagamentos recebidos", "Hinweise zu erhaltenen Zahlungen ausblenden" },
            { "Hide inventory gift notices", "Ocultar avisos de itens recebidos", "Hinweise zu erhaltenen Gegenständen ausblenden" },
            { "Hide declined inventory notices", "Ocultar avisos de itens recusados", "Hinweise zu abgelehnten Gegenständen ausblenden" },
            { "Enter a six-digit HEX color, e.g. #3498DB.", "Digite uma cor HEX com seis dígitos, como #3498DB.", "Geben Sie einen sechsstelligen HEX-Farbcode ein, z. B. #3498DB." },
            { "IM", "Mensagem privada", "IM" },
            { "Group", "Grupo", "Gruppe" },
            { "Nearby Chat", "Chat local", "Lokaler Chat" },
            { "Hide teleport completion notices", "Ocultar avisos de teleporte", "Teleporthinweise ausblenden" },
            { "Hide chat range / draw distance notices", "Ocultar avisos de entrada e saída do alcance do chat / distância de visão", "Hinweise zum Betreten und Verlassen der Chat- und Sichtweite ausblenden" },
            { "For IM / Group, you must set SL viewer Preferences → Privacy → Logs & Transcripts → Save to Log and transcripts.", "Para mensagens privadas e grupos, em SL viewer Preferences → Privacy → Logs & Transcripts → Save, você deve selecionar Log and transcripts.", "Für IM und Gruppen müssen Sie auswählen: unter SL viewer Preferences → Privacy → Logs & Transcripts → Save die Option Log and transcripts." },
            { "Choose your account's chat log folder. Changes apply immediately.", "Selecione a pasta de registros da sua conta. As alterações são aplicadas imediatamente.", "Wählen Sie den Chatprotokollordner Ihres Kontos. Änderungen werden sofort übernommen." },
            { "No folder selected", "Nenhuma pasta selecionada", "Kein Ordner ausgewählt" },
            { "Choose folder  ↗", "Selecionar pasta  ↗", "Ordner auswählen  ↗" },
            { "Choose folder", "Selecionar pasta", "Ordner auswählen" },
            { "Choose SL viewer chat log folder", "Selecionar pasta de registros do SL viewer", "Chatprotokollordner des SL viewers auswählen" },
            { "Select folder", "Selecionar pasta", "Ordner auswählen" },
            { "The folder picker could not open. Please try again.", "Não foi possível abrir o seletor de pastas. Tente novamente.", "Die Ordnerauswahl konnte nicht geöffnet werden. Versuchen Sie es erneut." },
            { "Display", "Exibição", "Anzeige" },
            { "Messages to keep", "Mensagens a manter", "Anzahl der Nachrichten" },
            { "Timed messages fade into an icon. Hover to expand; move away to collapse.", "Após o tempo definido, o chat vira um ícone. Passe o mouse para abrir; afaste para recolher.", "Nach Ablauf der Zeit wird der Chat zum Symbol. Zum Öffnen mit der Maus darüberfahren; zum Einklappen die Maus wegbewegen." },
            { "Always", "Sempre", "Immer" },
            { "5 sec", "5 s", "5 Sek." },
            { "10 sec", "10 s", "10 Sek." },
            { "30 sec", "30 s", "30 Sek." },
            { "Background", "Fundo", "Hintergrund" },
            { "Soft grayscale shades and transparency.", "Tons de cinza suaves e transparência.", "Sanfte Grautöne und Transparenz." },
            { "Gray ", "Cinza ", "Grau " },
            { "Transparency", "Transparência", "Transparenz" },
            { "Frosted glass", "Vidro fosco", "Milchglas" },
            { "Text", "Texto", "Text" },
            { "Font size", "Tamanho da fonte", "Schriftgröße" },
            { "Message spacing", "Espaçamento entre mensagens", "Nachrichtenabstand" },
            { "Message color", "Cor das mensagens", "Nachrichtenfarbe" },
            { "Name color", "Cor dos nomes", "Namensfarbe" },
            { "Preview message", "Prévia de mensagem", "Nachrichtenvorschau" },
            { "Hello! This is a preview of your chat style.", "Olá! Esta é uma prévia do estilo do seu chat.", "Hallo! Dies ist eine Vorschau Ihres Chatstils." },
            { "Hover to expand chat", "Passe o mouse para abrir o chat", "Zum Öffnen mit der Maus darüberfahren" },
            { "Settings", "Configurações", "Einstellungen" },
            { "Quit", "Sair", "Beenden" },
            { "Show / Settings", "Mostrar / Configurações", "Anzeigen / Einstellungen" },
            { "Waiting for new messages", "Aguardando novas mensagens", "Warten auf neue Nachrichten" },
            { "Choose a chat log folder to receive messages", "Selecione uma pasta de registros para receber mensagens", "Wählen Sie einen Chatprotokollordner, um Nachrichten zu empfangen" },
            { "Cannot read this folder. Please choose another.", "Não foi possível ler esta pasta. Selecione outra.", "Dieser Ordner kann nicht gelesen werden. Wählen Sie einen anderen." },
            { "Chat, the way you like it.", "Chat do seu jeito.", "Chat nach Ihren Wünschen." }
        };
        // GetLength(0) is the number of rows, so each row adds exactly two entries. For example,
        // "Done" becomes "pt-BR|Done" → "Concluir" and "de|Done" → "Fertig".
        for (int i = 0; i < t.GetLength(0); i++) { result.Add("pt-BR|" + t[i, 0], t[i, 1]); result.Add("de|" + t[i, 0], t[i, 2]); }
    }
    /// <summary>
    /// A popup needs two things: no Firestorm window in the foreground, and a sender other than
    /// this account. A null line skips the sender check, so it can pop up whenever Firestorm is not
    /// in front.
    /// </summary>
    bool ShouldPopup(ChatLine line) { return !IsFirestormForeground() && (line == null || !IsOwnSender(line.Sender)); }
    bool IsFirestormForeground()
    {
        // With testing set, the window and process lookup is skipped and the injected value is
        // returned instead.
        if (testing) return testFirestormForeground;
        // GetWindowThreadProcessId writes the process id of the window's owner into pid, and the
        // returned thread id is thrown away.
        uint pid; Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out pid);
        // The process name only has to contain "firestorm" in any casing. A lookup that throws,
        // for example when the process has already exited, counts as not in the foreground.
        try { using (var p = Process.GetProcessById((int)pid)) return p.ProcessName.IndexOf("firestorm", StringComparison.OrdinalIgnoreCase) >= 0; }
        catch { return false; }
    }
    bool IsOwnSender(string sender)
    {
        // With no sender or no folder there is nothing to compare, so the line is never treated as
        // the user's own.
        if (string.IsNullOrEmpty(sender) || string.IsNullOrEmpty(c.Folder)) return false;
        var account = LicenseAccess.Account(c.Folder); var name = sender.Trim();
        // A trailing parenthesised part wins over the rest of the name. "Group Chat (Jane Doe)"
        // becomes "Jane Doe".
        var group = Regex.Match(name, @"\(([^()]+)\)\s*$"); if (group.Success) name = group.Groups[1].Value;
        // Spaces and underscores both become dots after lowercasing, so "Jane Doe" and "jane_doe"
        // each turn into "jane.doe".
        name = name.ToLowerInvariant().Replace(' ', '.').Replace('_', '.');
        // The 9 characters removed are ".resident", so "Jane Resident" becomes "jane.resident" and
        // then "jane". The result must equal the account string exactly.
        if (name.EndsWith(".resident")) name = name.Substring(0, name.Length - 9);
        return name == account;
    }
    bool AcceptMessage(ChatLine line)
    {
        // Group notices depend only on c.GroupNotice, and none of the notice filters below apply
        // to them.
        if (line.Type == "Group Notice") return c.GroupNotice;
        // Each source type has its own on/off switch. A source type not listed here gets through
        // this check.
        if ((line.SourceType == "Nearby Chat" && !c.Nearby) || (line.SourceType == "IM" && !c.IM) || (line.SourceType == "Multi" && !c.Multi) || (line.SourceType == "Group" && !c.Group)) return false;
        // Only Nearby Chat and Notice lines go on to the notice filters. All other types are
        // accepted here.
        if (line.Type != "Nearby Chat" && line.Type != "Notice") return true;
        // Trim removes every leading and trailing bracket, so "[[Second Life: X]]" becomes "Second
        // Life: X".
        var body = line.Body.Trim().Trim('[', ']');
        // isSystem records whether the "Second Life:" prefix was there. notice is the same text
        // with that prefix removed, and the later patterns match against it.
        var isSystem = Regex.IsMatch(body, @"^Second Life:\s*", RegexOptions.IgnoreCase);
        var notice = Regex.Replace(body, @"^Second Life:\s*", "", RegexOptions.IgnoreCase);
        // There are two shapes of presence message. A Notice whose whole text is "Name is online."
        // is one. A nearby line with a sender whose content alone is "is offline" is the other.
        if (c.FilterOnline && ((line.Type == "Notice" && MatchNotice(notice, @"^.+ is (?:online|offline)\.?$")) || (line.Type == "Nearby Chat" && !string.IsNullOrEmpty(line.Sender) && MatchNotice(line.Content, @"^is (?:online|offline)\.?$")))) return false;
        // Teleport messages are dropped only when they carry the system prefix or have an empty
        // sender. The pattern also matches the two Chinese forms of the completion text.
        if (c.FilterTeleport && (isSystem || line.Sender == "") && MatchNotice(notice, @"^(?:Teleport completed (?:from|to)|傳送完成|传送完成)")) return false;
        // This first check looks at Content and ignores the sender. It matches "entered chat range
        // (12 m)." or "left draw distance".
        if (c.FilterRange && MatchNotice(line.Content, @"^(?:entered|left) (?:chat range|draw distance)(?:\s*\([^\r\n]*\))?\.?$")) return false;
        // The second check covers lines with no sender, where the name is inside the body. It
        // matches "Jane Doe entered chat range".
        if (c.FilterRange && line.Sender == "" && MatchNotice(body, @"^.+ (?:entered|left) (?:chat range|draw distance)(?:\s*\([^\r\n]*\))?\.?$")) return false;
        // Sharing messages are dropped only when they carry the system prefix.
        if (c.FilterSharing && isSystem && MatchNotice(notice, @"^(?:Items successfully shared\.|Inventory item .+ offered\.?)$")) return false;
        if (isSystem || line.Type == "Notice") {
            // Payment checks look only at the first line, with any '\r' removed, so text on later
            // lines cannot stop the anchored pattern from matching.
            var first = notice.Split('\n')[0].TrimEnd('\r');
            // Outgoing payments are matched here. "You paid Jane Doe L$1,250 for hat." matches:
            // the amount allows digits and commas, and the " for …" or ": …" tail is optional.
            if (c.FilterPaid && MatchNotice(first, @"^You paid .+ L\$[\d,]+(?: for .+|:\s*.*)?\.?$")) return false;
            if (c.FilterReceived && MatchNotice(first, @"^.+ paid you L\$[\d,]+(?: for .+|:\s*.*)?\.?$")) return false;
            // Gift and decline checks use the whole notice, but their patterns are anchored only
            // at the start.
            if (c.FilterInventory && MatchNotice(notice, @"^.+ (?:gave you\s+|has given you\b)")) return false;
            if (c.FilterDeclined && MatchNotice(notice, @"^You (?:decline|declined)\s+")) return false;
        }
        return true;
    }
    /// <summary>
    /// Every filter pattern is matched ignoring case. That is why "second life:" and "TELEPORT
    /// COMPLETED" are caught too.
    /// </summary>
    static bool MatchNotice(string text, string pattern) { return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase); }
    /// <summary>
    /// A valid BackgroundHex takes priority. Otherwise the colour is Hsb(0, 0, c.Gray).
    /// </summary>
    Color BackgroundColor() { Color color; return TryHex(c.BackgroundHex, out color) ? color : Hsb(0, 0, c.Gray); }
    Color MessageColor(string type)
    {
        // "Group Chat" and "Group" share one colour. Any type not listed falls through to
        // NoticeHex.
        var hex = type == "Multi" ? c.MultiHex : type == "Nearby Chat" ? c.NearbyHex : (type == "Group Chat" || type == "Group") ? c.GroupChatHex : type == "Group Notice" ? c.GroupNoticeHex : type == "IM" ? c.IMHex : c.NoticeHex;
        // If the per-type hex is missing or invalid, the general message colour is used instead.
        Color color; return TryHex(hex, out color) ? color : MessageColor();
    }
    /// <summary>
    /// Uses the same type-to-field mapping as MessageColor(type), so a colour stored for a type is
    /// the one read back for it. The hex is stored as given, without checking.
    /// </summary>
    void SetMessageColor(string type, string hex)
    {
        if (type == "Multi") c.MultiHex = hex;
        else if (type == "Nearby Chat") c.NearbyHex = hex;
        else if (type == "Group Chat" || type == "Group") c.GroupChatHex = hex;
        else if (type == "Group Notice") c.GroupNoticeHex = hex;
        else if (type == "IM") c.IMHex = hex;
        else c.NoticeHex = hex;
    }
    Color MessageColor()
    {
        // A valid MessageHex takes priority. Otherwise the colour is built from the TH, TS and TB
        // values.
        Color color; return TryHex(c.MessageHex, out color) ? color : Hsb(c.TH, c.TS, c.TB);
    }
    /// <summary>
    /// Accepts exactly six hex digits, with or without a leading '#'. "3498DB" and "#3498db" pass.
    /// "#FFF" and eight-digit ARGB strings fail and leave color Black.
    /// </summary>
    static bool TryHex(string hex, out Color color)
    {
        color = Colors.Black;
        if (hex == null || !Regex.IsMatch(hex, "^#?[0-9a-fA-F]{6}$")) return false;
        // '#' is added back in front before conversion, so both accepted forms reach
        // ColorConverter as "#RRGGBB", which gives an opaque colour.
        color = (Color)ColorConverter.ConvertFromString("#" + hex.TrimStart('#')); return true;
    }
    /// <summary>
    /// Writes only the RGB channels in uppercase and drops alpha, so the output can be passed
    /// straight back to TryHex.
    /// </summary>
    static string Hex(Color color) { return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2"); }
    /// <summary>
    /// The weights are applied to raw 0–255 bytes, so the result also lies between 0 and 255. White
    /// gives 255, and callers divide by 2.55 to get a 0–100 scale.
    /// </summary>
    static double Luminance(Color color) { return 0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B; }
    /// <summary>
    /// Picks black or white text for the best contrast, using relative luminance from linearised
    /// sRGB channels. Mid-grey 128 gives about 0.216, which is above 0.179, so it gets black ink.
    /// </summary>
    static Brush ContrastInk(Color color) {
        Func<byte, double> channel = v => {
            var value = v / 255.0; return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        };
        var luminance = 0.2126 * channel(color.R) + 0.7152 * channel(color.G) + 0.0722 * channel(color.B);
        return luminance > 0.179 ? Brushes.Black : Brushes.White;
    }
    Color AccentColor() {
        // A background counts as dark when its weighted byte luminance is below 128, which is half
        // of the 0–255 range.
        var bg = BackgroundColor(); bool dark = Luminance(bg) < 128;
        // On a dark background each channel moves toward 255 by 55%, or 82% when c.Gray is 0. On a
        // light one it is scaled to 65%, or 25%. Pure black with Gray 0 gives 255 × 0.82 = 209.1,
        // which rounds to 209.
        Func<byte, byte> adjust = v => (byte)Math.Round(dark ? v + (255 - v) * (c.Gray != 0 ? 0.55 : 0.82) : v * (c.Gray != 0 ? 0.65 : 0.25));
        return Color.FromRgb(adjust(bg.R), adjust(bg.G), adjust(bg.B));
    }
    /// <summary>
    /// The tag's child must be a TextBlock, or the cast throws. Its ink is chosen against the
    /// general message colour, not a per-type one.
    /// </summary>
    void PaintTag(Border tag) { var color = MessageColor(); tag.Background = new SolidColorBrush(color); ((TextBlock)tag.Child).Foreground = ContrastInk(color); }
    /// <summary>
    /// Runs every visible message through AcceptMessage again, so filters changed in settings also
    /// affect messages already shown.
    /// </summary>
    void PruneHidden()
    {
        // ToArray takes a snapshot, so rows can be removed from messages.Children during the loop.
        foreach (var row in messages.Children.Cast<StackPanel>().ToArray()) {
            // The loop runs backward so that RemoveAt does not shift messages not yet visited. It
            // stops at index 1 because child 0 is not a message.
            for (int i = row.Children.Count - 1; i >= 1; i--)
                if (!AcceptMessage((ChatLine)((TextBlock)row.Children[i]).Tag)) row.Children.RemoveAt(i);
            // A row left with only child 0 has no messages and is removed. Other rows are
            // repainted.
            if (row.Children.Count == 1) messages.Children.Remove(row); else RepaintRow(row);
        }
        // lastBody is cleared, and margins are recalculated because the last row may have changed.
        lastBody = null; LayoutMessages();
        empty.Visibility = messages.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    void TrimMessages()
    {
        // Each row holds Children.Count - 1 messages, since child 0 is not a message.
        int count = 0; foreach (StackPanel row in messages.Children) count += row.Children.Count - 1;
        // The oldest messages go first, taken from the front of the top row. With a limit of 3 and
        // two rows of 2, one message is removed from the first row and count stops at 3.
        while (count > c.MessageLimit) {
            var row = (StackPanel)messages.Children[0]; row.Children.RemoveAt(1); count--;
            if (row.Children.Count == 1) messages.Children.RemoveAt(0); else RepaintRow(row);
        }
        LayoutMessages();
    }
    void LayoutMessages()
    {
        // Every row except the last gets c.Spacing below it, so the last message sits flush at the
        // bottom of the list.
        for (int i = 0; i < messages.Children.Count; i++) ((StackPanel)messages.Children[i]).Margin = new Thickness(0, 0, 0, i == messages.Children.Count - 1 ? 0 : c.Spacing);
        // The spacing below the last row is put on the scroll viewer instead.
        scroll.Margin = new Thickness(0, 0, 0, c.Spacing);
    }
    static void ConfigureChrome(Window window)
    {
        // With a caption height of 0 and no resize border, Windows provides no dragging or
        // resizing. A glass frame of -1 extends the frame over the whole client area.
        WindowChrome.SetWindowChrome(window, new WindowChrome {
            CaptionHeight = 0, ResizeBorderThickness = new Thickness(0),
            GlassFrameThickness = new Thickness(-1), CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false
        });
    }
    Brush SettingsMutedBrush() {
        // The background's byte luminance divided by 2.55 gives a 0–100 scale. Below 50 the
        // background counts as dark, so muted text is light grey, and otherwise dark grey.
        return new SolidColorBrush((Luminance(BackgroundColor()) / 2.55 < 50)
            ? Color.FromRgb(210, 210, 210)
            : Color.FromRgb(65, 65, 65));
    }
    void ApplySettingsTheme()
    {
        // Does nothing until a settings window with content exists, so it is safe to call before
        // the window has been built.
        if (settings == null || settings.Content == null) return;
        // The window content must be a Border, or the cast throws.
        var panel = (Border)settings.Content;
        double background = Luminance(BackgroundColor()) / 2.55;
        bool lightText = background < 50;
        var ink = new SolidColorBrush(lightText ? Color.FromRgb(245, 245, 245) : Color.FromRgb(28, 28, 28));
        var muted = SettingsMutedBrush();
        // The settings surface uses the overlay's background colour with alpha forced to 255, so
        // it stays opaque whatever the overlay's transparency.
        var surface = BackgroundColor(); surface.A = 255;
        panel.Background = new SolidColorBrush(surface);
        settings.Foreground = ink;
        // Fonts are raised before theming. IncreaseSettingsFonts stops itself from running twice
        // on the same panel, so calling this method again does not keep enlarging text.
        IncreaseSettingsFonts(panel);
        ThemeChildren(panel, ink, muted, lightText);
        SetWindowBackdrop(settings, false);
        RoundWindow(settings, 8);
    }
    /// <summary>
    /// Raises every text size the settings window sets by one point, once per built window: the
    /// shell is new with each BuildSettings, and its Tag records the pass.
    /// </summary>
    static void IncreaseSettingsFonts(Border panel)
    {
        if (Equals(panel.Tag, "Fonts raised")) return;
        panel.Tag = "Fonts raised";
        // Reaches only what LogicalDescendants walks, so TextBlocks that exist only inside control
        // templates are left unchanged.
        foreach (TextBlock text in LogicalDescendants(panel).OfType<TextBlock>())
            if (text.ReadLocalValue(TextBlock.FontSizeProperty) != DependencyProperty.UnsetValue) text.FontSize += 1;
    }
    /// <summary>
    /// Recolours the settings content for the overlay's background. Texts drawn in Ui.Ink or
    /// Ui.Muted are pointed at the root's ink and muted brushes, so every later pass recolours them
    /// by replacing those two. Unselected buttons, text boxes and cards follow light or dark;
    /// selected buttons keep their accent, and what has a colour of its own (the licence status, the
    /// tick) is left alone.
    /// </summary>
    void ThemeChildren(Border root, Brush ink, Brush muted, bool lightText)
    {
        root.Resources["SettingsInk"] = ink;
        root.Resources["SettingsMuted"] = muted;
        // Text boxes and unselected buttons get a faint translucent white on dark backgrounds and
        // plain white on light ones. The same brush also borders the dark-mode cards.
        Brush box = lightText ? new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)) : Brushes.White;
        foreach (DependencyObject child in LogicalDescendants(root))
        {
            TextBlock text = child as TextBlock;
            Control control = child as Control;
            Border card = child as Border;
            // The test compares brush instances, so only texts that hold exactly Ui.Ink or
            // Ui.Muted match. After the first pass they hold resource references and are
            // recoloured by the two entries set above.
            if (text != null && (text.Foreground == Ui.Ink || text.Foreground == Ui.Muted))
                text.SetResourceReference(TextBlock.ForegroundProperty, text.Foreground == Ui.Ink ? "SettingsInk" : "SettingsMuted");
            else if (control is CheckBox) control.Foreground = ink;
            else if ((control is Button && !Equals(control.Tag, true)) || control is TextBox)
            {
                control.Background = box; control.Foreground = ink;
                if (control is TextBox) ((TextBox)control).CaretBrush = ink;
            }
            else if (control is Button) MarkSelected((Button)control, true);
            else if (card != null && card.Child is StackPanel)
            {
                card.Background = lightText ? new SolidColorBrush(Color.FromArgb(22, 255, 255, 255)) : new SolidColorBrush(Color.FromRgb(246, 247, 249));
                card.BorderBrush = lightText ? box : Brushes.White;
            }
        }
    }
    /// <summary>
    /// Walks the logical tree depth-first, yielding each parent before its children. It runs
    /// lazily, so the tree structure must not change while a caller is iterating.
    /// </summary>
    static IEnumerable<DependencyObject> LogicalDescendants(DependencyObject root)
    {
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            yield return child;
            foreach (DependencyObject inner in LogicalDescendants(child)) yield return inner;
        }
    }
}
