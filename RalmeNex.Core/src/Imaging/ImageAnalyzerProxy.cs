/*
 * Pairs an image analyzer with a flag saying whether it is remoted; both are fixed at
 * construction.
 */
namespace RalmeNex.Imaging
{
  public class ImageAnalyzerProxy
  {
    private IImageAnalyzer _imageAnalyzer = null;
    private bool _remoted = false;

    public ImageAnalyzerProxy(IImageAnalyzer imageAnalyzer, bool remoted)
    {
      this._imageAnalyzer = imageAnalyzer;
      this._remoted = remoted;
    }

    public IImageAnalyzer ImageAnalyzer
    {
      get { return this._imageAnalyzer; }
    }

    public bool Remoted
    {
      get { return this._remoted; }
    }
  }
}
