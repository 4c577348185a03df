namespace ValteLin.Object
{
    /// <summary>
    /// A serial port of this machine, as the port list shows it.
    /// </summary>
    public class ComPortObject
    {
        public string Name { get; set; }
    }
}
