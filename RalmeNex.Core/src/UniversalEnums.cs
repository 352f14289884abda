/*
 * Small shared enumerations for image formats, object classes, notification kinds, research query
 * date types, and balance displays and effects. Only BalanceDisplays is a flag set, so Debits |
 * Credits | Total gives 0x0007.
 */
namespace RalmeNex
{
    /// <summary>
    /// 
    /// </summary>
    public enum ImageFormat : int
    {
        Unspecified = 0,
        TIFF = 1,
        JPEG = 2,
        BMP = 3,
    }
    /// <summary>
    /// 
    /// </summary>
    public enum ObjectClasses
        : int
    {
        Unknown = 0,
        Batch = 1,
        Transaction = 2,
        Run = 3,
    }
    /// <summary>
    /// 
    /// </summary>
    public enum NotificationTypes
        : short
    {
        SystemMaintenance = 1,
        Informational = 2
    }
    /// <summary>
    /// 
    /// </summary>
    public enum ResearchQueryDateTypes
        : int
    {
        CaptureDate = 0,
        PostedDate = 1,
        ItemDate = 2
    }
    /// <summary>
    /// 
    /// </summary>
    [System.Flags]
    public enum BalanceDisplays : int
    {
        None = 0,
        Debits = 0x0001,
        Credits = 0x0002,
        Total = 0x0004
    }
    /// <summary>
    /// 
    /// </summary>
    public enum BalanceEffects : int
    {
        /// <summary>
        /// Credit and debit carry opposite signs on either side of NoEffect at zero.
        /// </summary>
        Credit = -1,
        NoEffect = 0,
        Debit = 1
    }
}
