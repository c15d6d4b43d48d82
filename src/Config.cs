/*
 * Holds the overlay's user settings as public fields with defaults: window geometry, opacity, font
 * size, spacing, per-channel colours and toggles, log folder, timing, language, message limit and
 * per-category transcript filters.
 */
using System.Xml.Serialization;

public class Config
{
    /// <summary>
    /// By default the window sits at 80, 80 and is 500 wide by 330 high.
    /// </summary>
    public double X = 80, Y = 80, W = 500, H = 330;
    public double Alpha = 50, FontSize = 14, Spacing = 14;
    // Per-channel text colours in HSB so each one can be tuned with a hue/saturation/brightness slider.
    public double NH = 180, NS = 24.78260869565217, NB = 90.19607843137256;
    public string NearbyHex = "";
    public double TH = 0, TS = 0, TB = 100;
    public string IMHex = "#FFC673";
    public string GroupChatHex = "";
    public string GroupNoticeHex = "";
    public string NoticeHex = "";
    public string BackgroundHex = "#7A7A7A";
    public string MessageHex = "#FFFFFF";
    public double Gray = 47.84313725490196;
    public bool Multi = true;
    public string MultiHex = "";
    public bool Blur = true, Nearby = true, IM = true, Group = true, GroupNotice = true;
    public string Folder = "";
    public int Seconds = 5;
    public string Language = "en";
    public int DefaultsVersion = 4;
    public int MessageLimit = 15;
    // Per-category filters: hide transcript messages by kind
    public bool FilterTeleport = false, FilterRange = false, FilterPaid = false, FilterReceived = false;
    public bool FilterSharing = false, FilterInventory = false, FilterDeclined = false, FilterOnline = false;
}
