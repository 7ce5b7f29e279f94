namespace MelnoDex
{
    /// <summary>
    /// Represents the method that handles the notification that an exposure has finished
    /// </summary>
    public delegate void ExposureFinishedEventHandler(object sender, ExposureFinishedEventArgs e);
}
