namespace Brinevex.Data
{
    /// <summary>
    /// Binary parameter; it binds as varbinary even when the image is null.
    /// </summary>
    public class ImageQueryParameter : QueryParameter
    {
        public ImageQueryParameter(string name, byte[] image)
            : base(name, image)
        { }
    }
}
