namespace NorvoZo
{
	using System.Drawing.Drawing2D;

	/// <summary>
	/// Base of the transforms of the transform attribute: each holds its matrix.
	/// </summary>
	internal abstract class ITransformAttribute
	{
		/// <summary>
		/// The matrix of the transform; the derived classes assign it.
		/// </summary>
		protected Matrix m_mtxMatrix;

		/// <summary>
		/// Gets the matrix of the transform.
		/// </summary>
		internal Matrix Matrix
		{
			get { return m_mtxMatrix; }
		}

		/// <summary>
		/// Transforms the path, and the clip where there is one.
		/// </summary>
		/// <param name="path">The path to transform in place.</param>
		/// <param name="clip">The clip path; null when there is none.</param>
		internal virtual void ApplyTransformation(GraphicsPath path, ref GraphicsPath clip)
		{
			path.Transform(m_mtxMatrix);

			if (clip != null)
				clip.Transform(m_mtxMatrix);
		}
	}
}
