namespace Intel.AppFramework.Protocol
{
    /// <summary>
    /// A file the interface content needs on the remote device (script, image, style sheet)
    /// </summary>
    public class ContentFile
    {
        public string FileName { get; set; }

        public byte[] Content { get; set; }
    }
}
