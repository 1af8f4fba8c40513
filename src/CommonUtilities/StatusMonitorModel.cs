namespace Agilent.BasebandStudio.N5103.CommonUtilities
{
    /// <summary>
    /// Status shared by a controller and its sub-controllers. The application hands it in.
    /// </summary>
    public class StatusMonitorModel
    {
    }
}
