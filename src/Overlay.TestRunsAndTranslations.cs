/*
 * Holds the overlay's self-tests and its translation table. Render saves a window's current look
 * as a PNG with rounded corners. IntegrationTest makes a fresh chat log folder and then runs a
 * scripted series of settings actions and messages, one per timer tick. MakeTranslations builds a
 * single dictionary keyed by a language prefix plus the English text. ScreenRow and Luminance read
 * real screen pixels for FadeCheck and GlassCheck, which judge the collapse fade and the frosted
 * backdrop, write PASS or FAIL to a file under test-fixtures, and set the process exit code to 1
 * on failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;

// Overlay for Second Life chat logs.
public partial class Overlay : Window
{
    /// <summary>
    /// Draws the window through a VisualBrush into a DrawingVisual, clipped to a rectangle with
    /// corner radius 8, then renders that visual into a bitmap and writes it to path as a PNG.
    /// </summary>
    static void Render(Window window, string path)
    {
        // Forces a layout pass so ActualWidth and ActualHeight hold the window's current size
        // before they are used for the clip, the brush rectangle and the bitmap.
        window.UpdateLayout();
        DrawingVisual visual = new DrawingVisual();
        double r = 8;
        using (DrawingContext dc = visual.RenderOpen())
        {
            // Pixels outside the rounded corners get no paint, so with the premultiplied-alpha
            // format they stay fully transparent in the PNG.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, window.ActualWidth,
                window.ActualHeight), r, r));
            // The VisualBrush takes the window's rendered appearance and stretches it over a
            // rectangle of exactly the window's size, so it is copied one to one.
            dc.DrawRectangle(new VisualBrush(window), null,
                new Rect(0, 0, window.ActualWidth, window.ActualHeight));
            dc.Pop();
        }
        // Ceiling rounds fractional sizes up so the last partial pixel is kept, for example 300.4
        // becomes 301; at 96 dpi one device-independent unit maps to one pixel.
        RenderTargetBitmap bmp = new RenderTargetBitmap(
            (int)Math.Ceiling(window.ActualWidth), (int)Math.Ceiling(window.ActualHeight),
            96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        PngBitmapEncoder png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bmp));
        // File.Create replaces any existing file at path, and the using block closes the stream
        // once the PNG is written.
        using (FileStream fs = File.Create(path)) png.Save(fs);
    }

    /// <summary>
    /// Sets up test flags, language and filter options, then starts a one-second DispatcherTimer
    /// whose ticks run the steps below in order.
    /// </summary>
    void IntegrationTest()
    {
        testing = true;
        demoMode = false;
        c.Language = "en";
        c.IM = true; c.Group = true;
        c.FilterRange = true; c.FilterTeleport = true;
        // The settings file and the log folder both sit under test-fixtures beside the executable;
        // the GUID in "N" format is 32 hex digits with no dashes, so each run gets its own folder.
        configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-fixtures", "integration-settings.xml");
        string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-fixtures", "nearby-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // chat.txt is written before ResetFolder(dir) so the folder already holds a log when it is
        // chosen.
        File.WriteAllText(Path.Combine(dir, "chat.txt"),
            "history\n");
        ResetFolder(dir);
        c.Seconds = 5;
        int step = 0;
        // step counts ticks, so each case runs once, about a second apart. Once step passes 5, no
        // case matches and later ticks only increment step.
        DispatcherTimer test = new DispatcherTimer();
        test.Interval = TimeSpan.FromSeconds(1);
        test.Tick += delegate
        {
            switch (step)
            {
                // Step 0 opens the settings window; step 1 selects the same folder again while
                // settings is open.
                case 0: OpenSettings(); break;
                case 1: ResetFolder(dir); break;
                case 2: ToggleNearby(); break;
                case 3:
                    // One line is shown directly with a time one minute in the past, then two
                    // lines go into chat.txt stamped with the current UTC minute in "yyyy-MM-dd
                    // HH:mm" form.
                    Add("Nearby Chat", "Mara Volta", "Hello from a live log!", "System", "-", "#EAF4FF",
                        DateTime.UtcNow.AddMinutes(-1));
                    File.AppendAllText(Path.Combine(dir, "chat.txt"),
                        DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") +
                        " Mara Volta: Please read the help.\n" +
                        DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm") +
                        " Mara Volta: I'll search it.\n");
                    break;
                case 4:
                    // Filters runs with the range and teleport hide options switched on at the
                    // start of the test, then a notice is added with tag "sr" and a gold colour.
                    Filters();
                    Add("受其他SL撮合", "System", "Mara Volta accepted your co-presence request.", "System", "sr", "#C18F00");
                    break;
                case 5:
                    // Step 5 closes the settings window about six seconds after the timer starts.
                    CloseSettings(); break;
            }
            step++;
        };
        test.Start();
    }

    // IntegrationTest's steps, each through the code the settings window uses.
    void ToggleNearby() { c.Nearby = !c.Nearby; PruneHidden(); Changed(); if (settings != null) BuildSettings(); }
    /// <summary>
    /// Does nothing when no settings window is open.
    /// </summary>
    void CloseSettings() { if (settings != null) settings.Close(); }
    /// <summary>
    /// Applies the hide filters to the lines shown and brings the settings card that holds them
    /// into view.
    /// </summary>
    void Filters()
    {
        // Pruning runs before the null check, so filtered lines are removed even when settings is
        // not open.
        PruneHidden();
        if (settingsScroll == null) return;
        // Picks the first Border in the settings panel whose inner panel holds a CheckBox. The
        // casts expect the scroll content to be a Panel and every Border in it to hold a Panel.
        Border card = ((Panel)settingsScroll.Content).Children.OfType<Border>().FirstOrDefault(b => ((Panel)b.Child).Children.OfType<System.Windows.Controls.CheckBox>().Any());
        if (card != null) card.BringIntoView();
    }
    /// <summary>
    /// Shows one message with these values as a transcript line would: the tag is its file and
    /// conversation, the colour paints its text, and a type without a counter gets one.
    /// </summary>
    void Add(string type, string sender, string text, string source, string tag, string colour, DateTime? time = null)
    {
        // The time is taken as UTC and converted to local time; with no time given it is the
        // current moment, and AddMinutes(-1) shows a minute earlier.
        DateTime stamp = (time ?? DateTime.UtcNow).ToLocalTime();
        // Body joins sender and text with ": ", and tag fills both Conversation and
        // ConversationKey. The invariant culture keeps the "tt" AM/PM marker and the digits the
        // same whatever the user's locale.
        ChatLine line = new ChatLine { Type = type, SourceType = source, Sender = sender, Content = text, Body = sender + ": " + text, Conversation = tag, ConversationKey = tag,
            Stamp = stamp.ToString("yyyy.MM.dd HH:mm tt", System.Globalization.CultureInfo.InvariantCulture) };
        // A missing type starts at 0; a type that already has a count keeps it.
        if (!received.ContainsKey(type)) received[type] = 0;
        // Passes the tag, a display text of the form "[HH:mm] sender: text" and the line to the
        // three-argument Add.
        Add(tag, "[" + stamp.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "] " + sender + ": " + text, line);
        System.Windows.Media.Color color;
        // The colour is applied only when lastBody's Tag is this exact line and the hex string
        // parses. Otherwise the text keeps its default brush.
        if (lastBody != null && lastBody.Tag == line && TryHex(colour, out color)) lastBody.Foreground = new SolidColorBrush(color);
    }

    /// <summary>
    /// Each row holds English, Japanese and Korean text. The English text becomes the key for both
    /// languages, as "ja|" + English and "ko|" + English.
    /// </summary>
    static Dictionary<string, string> MakeTranslations()
    {
        Dictionary<string, string> t = new Dictionary<string, string>();
        string[,] rows = {
            {"Version {0} is available. Download and update? The app will restart automatically.",
             "新しいバージョン {0} があります。ダウンロードして更新しますか？アプリは自動的に再起動します。",
             "새 버전 {0}이 있습니다. 다운로드하고 업데이트할까요? 앱이 자동으로 다시 시작됩니다."},
            {"Downloading…","ダウンロード中…","다운로드 중…"},
            {"Updating…","更新中…","업데이트 중…"},
            {"Update could not be completed. Your current app is kept. Check your connection and folder write permissions, then try again.",
             "更新できませんでした。現在のアプリは保持されています。接続とフォルダーの書き込み権限を確認し、再度お試しください。",
             "업데이트하지 못했습니다. 기존 앱은 유지됩니다. 연결과 폴더 쓰기 권한을 확인한 후 다시 시도하세요."},
            {"Unable to check for updates. Please try again later; the update service may not be configured yet.",
             "更新を確認できません。後でもう一度お試しください。更新サービスが未設定の可能性があります。",
             "업데이트를 확인할 수 없습니다. 나중에 다시 시도하세요. 업데이트 서비스가 아직 설정되지 않았을 수 있습니다."},
            {"Hide sharing items notice", "アイテム共有通知を非表示", "아이템 공유 알림 숨기기"},
            {"Multi-Person", "複数人", "다자간"},
            {"Select groups to hide. Changes apply immediately.", "非表示にするグループを選択してください。すぐに適用されます。", "숨길 그룹을 선택하세요. 즉시 적용됩니다."},
            {"Loading groups…","グループを読み込み中…","그룹 불러오는 중…"},
            {"Multi-Person Chat","複数人チャット","다자간 채팅"},
            {"Blocklist","ブロックリスト","차단 목록"},
            {"Select conversations to hide. Changes apply immediately.", "非表示にする会話を選択してください。すぐに適用されます。", "숨길 대화를 선택하세요. 즉시 적용됩니다."},
            {"Cannot read the chat log folder.","チャットログフォルダーを読み取れません。","채팅 로그 폴더를 읽을 수 없습니다."},
            {"No conversations of this type found yet.","この種類の会話ログはまだありません。","이 유형의 대화 기록을 아직 찾지 못했습니다."},
            {"If chat messages do not appear…","チャットが表示されない場合…","채팅 내용이 나타나지 않으면…"},
            {"Timed messages fade into an icon.","時間が経つとフェードアウトしてアイコンになります。","시간이 지나면 메시지가 사라지고 아이콘으로 접힙니다."},
            {"Notice","システム通知","시스템 알림"},
            {"No license found or server unavailable. Click Register on your license HUD, then choose the folder again.", "ライセンスが見つからないか、サーバーに接続できません。ライセンス HUD の Register をクリックし、フォルダーをもう一度選択してください。", "라이선스를 찾을 수 없거나 서버에 연결할 수 없습니다. 라이선스 HUD의 Register를 클릭한 다음 폴더를 다시 선택하세요."},
            {"Check for updates","更新を確認","업데이트 확인"},
            {"Checking…","確認中…","확인 중…"},
            {"You have the latest version.","最新バージョンです。","최신 버전입니다."},
            {"Version ","バージョン ","버전 "},
            {" is available. Open the download page?"," が利用可能です。ダウンロードページを開きますか？","을 사용할 수 있습니다. 다운로드 페이지를 여시겠습니까?"},
            {"Unable to check for updates. Please try again later.","更新を確認できません。後でもう一度お試しください。","업데이트를 확인할 수 없습니다. 나중에 다시 시도하세요."},
            {"Nearby Chat Message Color","近くのチャットの文字色","주변 채팅 글자 색상"},
            {"Group Chat Message Color","グループチャットの文字色","그룹 채팅 글자 색상"},
            {"Group Notice Message Color","グループ通知の文字色","그룹 공지 글자 색상"},
            {"IM Message Color","IM の文字色","IM 글자 색상"},
            {"Notice Message Color","システム通知の文字色","시스템 알림 글자 색상"},
            {"Background color","背景色","배경 색상"},
            {"Please choose the chat log folder named \"name_lastname\" or \"name lastname\"",
             "「name_lastname」または「name lastname」という名前のチャットログフォルダーを選択してください。",
             "이름이 \"name_lastname\" 또는 \"name lastname\"인 채팅 로그 폴더를 선택하세요."},
            {"must enable", "必ず有効にしてください", "반드시 활성화"},
            {"must set", "必ず設定してください", "반드시 설정"},
            {"About", "このアプリについて", "앱 정보"},
            {"Custom sec","秒数を指定","초 직접 입력"},
            {"Enter a positive whole number of seconds.","秒数は正の整数で入力してください。","초를 양의 정수로 입력하세요."},
            {"Group Chat","グループチャット","그룹 채팅"},
            {"Group Notice","グループ通知","그룹 공지"},
            {"No license found. Please click the Register button on your license HUD, and choose the folder again",
             "ライセンスが見つかりません。ライセンス HUD の Register をクリックし、フォルダーをもう一度選択してください。",
             "라이선스를 찾을 수 없습니다. 라이선스 HUD의 Register를 클릭한 다음 폴더를 다시 선택하세요."},
            {"Hide login / logout notices","ログイン／ログアウト通知を非表示","로그인 / 로그아웃 알림 숨기기"},
            {"Chat log folder","チャットログフォルダー","채팅 로그 폴더"},
            {"Messages and notices","メッセージと通知","메시지 및 알림"},
            {"For Nearby Chat, you must enable Save nearby chat transcript in SL viewer Preferences → Privacy → Logs & Transcripts.",
             "近くのチャットを読み取るには、SL viewer Preferences → Privacy → Logs & Transcripts で Save nearby chat transcript を必ず有効にしてください。",
             "주변 채팅을 읽으려면 SL viewer Preferences → Privacy → Logs & Transcripts에서 Save nearby chat transcript를 반드시 활성화하세요."},
            {"Chat Overlay Settings","Chat Overlay 設定","Chat Overlay 설정"},
            {"Done","完了","완료"},
            {"Preferences","環境設定","환경설정"},
            {"Chat, the way you like it.","チャットを、お好みのスタイルで。","원하는 스타일로 채팅을 표시하세요."},
            {"Language","言語","언어"},
            {"Find your log folder in SL viewer Preferences → Network & Files → Directories → Conversation logs and transcripts location.",
             "ログフォルダーは SL viewer Preferences → Network & Files → Directories → Conversation logs and transcripts location で確認できます。",
             "로그 폴더는 SL viewer Preferences → Network & Files → Directories → Conversation logs and transcripts location에서 확인하세요."},
            {"After a name change, click Register on your license HUD to update your registration, then choose your new folder again.",
             "名前変更後は ライセンス HUD の Register をクリックして登録を更新し、新しいフォルダーをもう一度選択してください。",
             "이름 변경 후 라이선스 HUD의 Register를 클릭하여 등록을 갱신한 다음, 새 폴더를 다시 선택하세요."},
            {"Choose your chat log folder in Settings to unlock.","設定でチャットログフォルダーを選択して解除してください。","설정에서 채팅 로그 폴더를 선택하여 잠금을 해제하세요."},
            {"License","ライセンス","라이선스"},
            {"Choose chat log folder","チャットログフォルダーを選択","채팅 로그 폴더 선택"},
            {"Hide received item notices","アイテム受取通知を非表示","아이템 수령 알림 숨기기"},
            {"Hide declined item notices","アイテム拒否通知を非表示","아이템 거절 알림 숨기기"},
            {"Hide outgoing payment notices","支払い通知を非表示","지불 알림 숨기기"},
            {"Hide incoming payment notices","受取金の通知を非表示","입금 알림 숨기기"},
            {"Hide inventory gift notices","アイテム受取通知を非表示","아이템 선물 알림 숨기기"},
            {"Hide declined inventory notices","アイテム拒否通知を非表示","아이템 거절 알림 숨기기"},
            {"Enter a six-digit HEX color, e.g. #3498DB.",
             "6桁の HEX 色コードを入力してください（例：#3498DB）。",
             "6자리 HEX 색상 코드를 입력하세요. 예: #3498DB."},
            {"IM","個人チャット","개인 메시지"},
            {"Group","グループチャット","그룹 채팅"},
            {"Hide teleport completion notices","テレポート完了通知を非表示","텔레포트 완료 알림 숨기기"},
            {"Hide chat range / draw distance notices","チャット範囲・描画距離の出入り通知を非表示","채팅 범위 / 렌더링 거리 출입 알림 숨기기"},
            {"For IM / Group, you must set SL viewer Preferences → Privacy → Logs & Transcripts → Save to Log and transcripts.",
             "IM・グループには SL viewer Preferences → Privacy → Logs & Transcripts → Save で Log and transcripts を必ず設定してください。",
             "IM / 그룹은 SL viewer Preferences → Privacy → Logs & Transcripts → Save에서 Log and transcripts로 반드시 설정하세요."},
            {"Nearby Chat", "近くのチャット", "주변 채팅"},
            {"Choose your account's chat log folder. Changes apply immediately.",
             "アカウントのチャットログフォルダーを選択してください。すぐに適用されます。",
             "계정의 채팅 로그 폴더를 선택하세요. 즉시 적용됩니다."},
            {"No folder selected", "フォルダー未選択", "선택된 폴더 없음"},
            {"Choose folder  ↗","フォルダーを選択  ↗","폴더 선택  ↗"},
            {"Choose folder", "フォルダーを選択", "폴더 선택"},
            {"Choose SL viewer chat log folder",
             "SL viewer チャットログフォルダーを選択",
             "SL viewer 채팅 로그 폴더 선택"},
            {"Select folder","このフォルダーを選択","폴더 선택"},
            {"The folder picker could not open. Please try again.",
             "フォルダー選択を開けませんでした。もう一度お試しください。",
             "폴더 선택 창을 열 수 없습니다. 다시 시도하세요."},
            {"Display", "表示", "표시"},
            {"Messages to keep", "保持するメッセージ数", "보관할 메시지 수"},
            {"Timed messages fade into an icon. Hover to expand; move away to collapse.",
             "指定時間後にアイコンへ縮小します。マウスを重ねると展開し、離すと縮小します。",
             "설정 시간이 지나면 아이콘으로 접힙니다. 마우스를 올리면 펼쳐지고 벗어나면 접힙니다."},
            {"Always", "常に表示", "항상 표시"},
            {"5 sec", "5 秒", "5초"},
            {"10 sec", "10 秒", "10초"},
            {"30 sec", "30 秒", "30초"},
            {"Background", "背景", "배경"},
            {"Soft grayscale shades and transparency.",
             "グレースケールと透明度を調整できます。",
             "회색조와 투명도를 조절하세요."},
            {"Gray ", "グレー ", "회색 "},
            {"Transparency", "透明度", "투명도"},
            {"Frosted glass", "すりガラス", "반투명 유리"},
            {"Text", "文字", "텍스트"},
            {"Font size", "文字サイズ", "글자 크기"},
            {"Message spacing", "メッセージ間隔", "메시지 간격"},
            {"Message color", "本文の色", "메시지 색상"},
            {"Name color", "名前の色", "이름 색상"},
            {"Preview message", "メッセージをプレビュー", "메시지 미리보기"},
            {"Hello! This is a preview of your chat style.",
             "こんにちは！チャットの表示プレビューです。",
             "안녕하세요! 채팅 스타일 미리보기입니다."},
            {"Hover to expand chat", "マウスを重ねてチャットを展開", "마우스를 올려 채팅 펼치기"},
            {"Settings", "設定", "설정"},
            {"Quit", "終了", "종료"},
            {"Show / Settings", "表示 / 設定", "표시 / 설정"},
            {"Waiting for new messages", "新しいメッセージを待っています", "새 메시지를 기다리는 중"},
            {"Choose a chat log folder to receive messages",
             "チャットログフォルダーを選択してください",
             "메시지를 받으려면 채팅 로그 폴더를 선택하세요"},
            {"Cannot read this folder. Please choose another.",
             "このフォルダーを読み取れません。別のフォルダーを選択してください。",
             "이 폴더를 읽을 수 없습니다. 다른 폴더를 선택하세요."},
        };
        // Dictionary.Add throws ArgumentException on a duplicate key, so each English text may
        // appear in only one row.
        for (int i = 0; i < rows.GetLength(0); i++)
        {
            t.Add("ja|" + rows[i, 0], rows[i, 1]);
            t.Add("ko|" + rows[i, 0], rows[i, 2]);
        }
        // AddEuropeanLanguages fills in further languages in the same table before it is returned.
        AddEuropeanLanguages(t);
        return t;
    }
    /// <summary>
    /// One row of screen pixels. CaptureBlt takes layered windows, such as the overlay, into the copy.
    /// </summary>
    static System.Drawing.Color[] ScreenRow(int left, int top, int width)
    {
        // Makes a bitmap one pixel high and width pixels wide; width must be positive, or the
        // Bitmap constructor throws.
        using (Bitmap row = new Bitmap(width, 1))
        {
            // Copies the screen strip starting at (left, top) in screen pixels to the bitmap's
            // origin.
            using (Graphics graphics = Graphics.FromImage(row))
                graphics.CopyFromScreen(left, top, 0, 0, new System.Drawing.Size(width, 1), CopyPixelOperation.SourceCopy | CopyPixelOperation.CaptureBlt);
            // Index x in the result is screen column left + x on row top.
            return Enumerable.Range(0, width).Select(x => row.GetPixel(x, 0)).ToArray();
        }
    }
    /// <summary>
    /// Drops alpha and reuses the Luminance overload for System.Windows.Media.Color.
    /// </summary>
    static double Luminance(System.Drawing.Color color) { return Luminance(System.Windows.Media.Color.FromRgb(color.R, color.G, color.B)); }

    private sealed partial class FadeCheck
    {
        /// <summary>
        /// spot is the screen pixel chosen at tick 10, and every later tick samples it.
        /// </summary>
        System.Drawing.Point spot;
        /// <summary>
        /// samples[0] is taken before the collapse; each later tick adds one more sample.
        /// </summary>
        readonly List<System.Drawing.Color> samples = new List<System.Drawing.Color>();
        /// <summary>
        /// Tick 10 starts the collapse. Every tick samples a blank spot of the overlay until it has
        /// collapsed; the samples must move from the overlay's colour to the orange-red behind it
        /// without jumping back.
        /// </summary>
        public void Tick(object sender, EventArgs e)
        {
            // About 300 ms for both windows to show before the collapse starts.
            if (++step < 10) return;
            if (step == 10)
            {
                // The spot is centred across the window, 4 units above its bottom edge.
                // PointToScreen gives screen coordinates, which are truncated to whole pixels.
                System.Windows.Point point = owner.PointToScreen(new System.Windows.Point(owner.ActualWidth / 2, owner.ActualHeight - 4));
                spot = new System.Drawing.Point((int)point.X, (int)point.Y);
                samples.Add(ScreenRow(spot.X, spot.Y, 1)[0]);
                owner.Collapse(true);
                return;
            }
            // Every tick after the tenth records the current colour at spot.
            samples.Add(ScreenRow(spot.X, spot.Y, 1)[0]);
            // About three seconds at most for the fade.
            if (!owner.collapsed && step < 110) return;
            // Stopping the timer first means the verdict below runs only once.
            check.Stop();
            System.Drawing.Color target = System.Drawing.Color.OrangeRed;
            // Each sample's Euclidean RGB distance from OrangeRed (255, 69, 0); 0 means exactly
            // the colour behind.
            double[] distance = samples.Select(x => Math.Sqrt(Math.Pow(x.R - target.R, 2) + Math.Pow(x.G - target.G, 2) + Math.Pow(x.B - target.B, 2))).ToArray();
            bool steady = true;
            // The distance may rise by at most 12 from one sample to the next, so 80 then 90
            // passes and 80 then 95 fails. Once any step fails, &= keeps steady false.
            for (int i = 1; i < distance.Length; i++) steady &= distance[i] <= distance[i - 1] + 12;
            // Passing needs the overlay collapsed, the first sample more than 40 away (overlay
            // visible), the last within 40 (background showing) and no jump back. Reaching step
            // 110 without collapsing fails.
            bool pass = owner.collapsed && distance[0] > 40 && distance[distance.Length - 1] < 40 && steady;
            // The result line records the verdict and every sample as "#RRGGBB", so a failed fade
            // can be read step by step.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-fixtures", "fade-result.txt"), (pass ? "PASS" : "FAIL") +
                ": collapsed=" + owner.collapsed + ", samples " + string.Join(" ", samples.Select(x => "#" + x.R.ToString("X2") + x.G.ToString("X2") + x.B.ToString("X2"))));
            // Exit code 1 marks a failure; both windows are closed in either case.
            if (!pass) Environment.ExitCode = 1;
            behind.Close(); owner.Close();
        }
    }

    private sealed partial class GlassCheck
    {
        /// <summary>
        /// The first tick gives the backdrop a second to settle. The next samples the stripes along a
        /// blank row through the overlay and along a row just above it: the frosted backdrop must
        /// soften their sharpest step well beyond what the 15% tint alone does.
        /// </summary>
        public void Tick(object sender, EventArgs e)
        {
            // The post-increment makes the first tick return and the second tick measure; step
            // then stays above 0.
            if (step++ == 0) return;
            check.Stop();
            // through lies 12 units in from the left and 4 above the bottom, inside the overlay.
            // beside is 15 units above the window's top edge, so it lies outside the overlay.
            System.Windows.Point through = owner.PointToScreen(new System.Windows.Point(12, owner.ActualHeight - 4));
            System.Windows.Point beside = owner.PointToScreen(new System.Windows.Point(12, -15));
            // Both rows start at the same screen x and span the screen distance from x = 12 to
            // ActualWidth - 12, so they cover the same columns.
            int width = (int)(owner.PointToScreen(new System.Windows.Point(owner.ActualWidth - 12, 0)).X - through.X);
            double seen = SharpestStep(ScreenRow((int)through.X, (int)through.Y, width)), bare = SharpestStep(ScreenRow((int)beside.X, (int)beside.Y, width));
            // bare must be above 0 so that stripes are really visible beside the overlay. seen
            // must fall below 70% of bare: with bare 100, seen 65 passes and 75 fails.
            bool pass = bare > 0 && seen < bare * 0.7;
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-fixtures", "glass-result.txt"), (pass ? "PASS" : "FAIL") +
                ": sharpest stripe step through the overlay " + seen.ToString("F1") + ", beside it " + bare.ToString("F1"));
            if (!pass) Environment.ExitCode = 1;
            behind.Close(); owner.Close();
        }
        static double SharpestStep(System.Drawing.Color[] row)
        {
            // Returns the largest absolute luminance change between neighbouring pixels; a row
            // shorter than two pixels gives 0.
            double most = 0;
            for (int x = 1; x < row.Length; x++) most = Math.Max(most, Math.Abs(Luminance(row[x]) - Luminance(row[x - 1])));
            return most;
        }
    }
}
