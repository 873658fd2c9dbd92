namespace NorvoZo.ImageProvider
{
	/// <summary>
	/// Settings for painting an image: the scale that the declared size of a document takes.
	/// </summary>
	internal class ImageSetting
	{
		private float m_fltScaleFactor = 1.0f;

		/// <summary>
		/// The factor that the declared width and height are multiplied by; 1 unless set.
		/// </summary>
		internal float ScaleFactor
		{
			get { return m_fltScaleFactor; }
			set { m_fltScaleFactor = value; }
		}
	}
}
