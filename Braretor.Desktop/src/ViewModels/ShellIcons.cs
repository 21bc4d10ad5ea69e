/*
 * Holds icon shapes as path-data strings built from the standard commands M (move), L (line), H
 * and V (horizontal and vertical line), A (elliptical arc), C (cubic Bézier) and Z (close). Every
 * listed coordinate lies between 3 and 21, so the icons share one drawing box. Each separate
 * figure within an icon starts with its own M.
 */
namespace Braretor.Desktop.ViewModels;

public static class ShellIcons
{
    public const string Envelope = "M3,6 H21 V18 H3 Z M3,6 L12,13 L21,6";
    public const string Dashboard = "M4,4 H10 V10 H4 Z M14,4 H20 V9 H14 Z M14,13 H20 V20 H14 Z M4,14 H10 V20 H4 Z";
    public const string Wallet = "M3,7 H18 A2,2 0 0 1 20,9 V17 A2,2 0 0 1 18,19 H5 A2,2 0 0 1 3,17 Z M3,7 A2,2 0 0 1 5,5 H16 M15.5,13 H18";
    /// <summary>
    /// Figures without a closing Z, such as these arrows, are open lines and enclose no area of
    /// their own.
    /// </summary>
    public const string Exchange = "M4,9 H17 M14,6 L17,9 L14,12 M20,15 H7 M10,12 L7,15 L10,18";
    public const string DayReview = "M4,6 H20 V20 H4 Z M4,10 H20 M8,3 V7 M16,3 V7 M9,15 L11,17 L15,13";
    public const string Chart = "M3,20 H21 M6,20 V14 M11,20 V9 M16,20 V12 M20,20 V6";
    /// <summary>
    /// An arc that ends where it starts draws nothing, so each circle runs a large arc (flag 1)
    /// from its top point to a point 0.01 to the right. For example, A8,8 from (12,4) gives a
    /// circle of radius 8 centred near (12,12). Gear, Person and Parties draw their circles the
    /// same way.
    /// </summary>
    public const string Target = "M12,4 A8,8 0 1 0 12.01,4 Z M12,8.5 A3.5,3.5 0 1 0 12.01,8.5 Z M12,11.6 A0.4,0.4 0 1 0 12.01,11.6 Z";
    public const string Briefcase = "M3,8 H21 V19 H3 Z M9,8 V5 H15 V8 M3,13 H21";
    public const string Home = "M4,11 L12,4 L20,11 M6,10 V19 H18 V10";

    public const string Book = "M12,7 C10,5 7,5 4,6 V18 C7,17 10,17 12,19 C14,17 17,17 20,18 V6 C17,5 14,5 12,7 Z M12,7 V19";
    public const string Wrench = "M18,5 A4.2,4.2 0 0 0 12.6,10.4 L5,18 L7,20 L14.6,12.4 A4.2,4.2 0 0 0 20,7 L17.4,9.6 L15.4,7.6 Z";
    public const string Gear = "M12,8.8 A3.2,3.2 0 1 0 12.01,8.8 Z M12,3.5 V6.5 M12,17.5 V20.5 M3.5,12 H6.5 M17.5,12 H20.5 M6,6 L8.1,8.1 M15.9,15.9 L18,18 M18,6 L15.9,8.1 M8.1,15.9 L6,18";

    /// <summary>
    /// Each bullet is a one-unit horizontal segment from 4.5 to 5.5, so it shows only as a short
    /// mark beside its line.
    /// </summary>
    public const string List = "M4.5,7 H5.5 M4.5,12 H5.5 M4.5,17 H5.5 M9,7 H20 M9,12 H20 M9,17 H16";
    public const string Person = "M12,11 A3.2,3.2 0 1 0 12.01,11 Z M5,20 C5,16 8,14 12,14 C16,14 19,16 19,20";
    public const string Tag = "M4,4 H11 L20,13 L13,20 L4,11 Z M7.4,7.4 H7.41";
    public const string Rate = "M4,16 L9,11 L13,15 L20,7 M15,7 H20 V12";
    public const string Parties = "M8,10 A2.6,2.6 0 1 0 8.01,10 Z M16,10 A2.6,2.6 0 1 0 16.01,10 Z M3,19 C3,16.2 5,14.6 8,14.6 C11,14.6 13,16.2 13,19 M14,14.8 C14.6,14.7 15.3,14.6 16,14.6 C19,14.6 21,16.2 21,19";
    public const string Note = "M6,3 H15 L18,6 V21 H6 Z M9,10 H15 M9,14 H15 M9,18 H12";
    public const string Books = "M4,5 H9 A2,2 0 0 1 11,7 V19 A2,2 0 0 0 9,17 H4 Z M20,5 H15 A2,2 0 0 0 13,7 V19 A2,2 0 0 1 15,17 H20 Z";
    /// <summary>
    /// The six keys are 0.4-long segments in two rows, at y 13.5 and 17.5, below the display
    /// rectangle.
    /// </summary>
    public const string Calculator = "M6,3 H18 V21 H6 Z M8.5,6.5 H15.5 V9.5 H8.5 Z M9,13.5 H9.4 M12,13.5 H12.4 M15,13.5 H15.4 M9,17.5 H9.4 M12,17.5 H12.4 M15,17.5 H15.4";
    public const string Sync = "M4,12 A8,8 0 0 1 18,6.8 M18,3 V7 H14 M20,12 A8,8 0 0 1 6,17.2 M6,21 V17 H10";
    public const string Shield = "M12,3 L20,6 V12 C20,17 16,20 12,21 C8,20 4,17 4,12 V6 Z M9,12 L11,14 L15,10";
    public const string Database = "M12,3 C16.4,3 20,4.3 20,6 C20,7.7 16.4,9 12,9 C7.6,9 4,7.7 4,6 C4,4.3 7.6,3 12,3 Z M4,6 V18 C4,19.7 7.6,21 12,21 C16.4,21 20,19.7 20,18 V6 M4,12 C4,13.7 7.6,15 12,15 C16.4,15 20,13.7 20,12";

    public const string Open = "M13,4 H19 V20 H13 M4,12 H15 M12,9 L15,12 L12,15";
    public const string Pencil = "M4,20 L4.8,15.8 L15.8,4.8 L19.2,8.2 L8.2,19.2 Z M13.6,7 L17,10.4";
    public const string Copy = "M9,9 H20 V20 H9 Z M15,9 V4 H4 V15 H9";
    public const string Leave = "M11,4 H5 V20 H11 M14,8 L18,12 L14,16 M18,12 H8";
    public const string Trash = "M5,7 H19 M10,7 V4.5 H14 V7 M6.5,7 L7.5,20 H16.5 L17.5,7 M10,11 V16 M14,11 V16";
    public const string Collapse = "M14.5,6 L8.5,12 L14.5,18";
    public const string Expand = "M4,7 H20 M4,12 H20 M4,17 H20";
}
