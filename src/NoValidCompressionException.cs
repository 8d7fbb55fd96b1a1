using System;

namespace VJC {
	/// <summary>
	/// Thrown when no JPEG quality makes the image small enough.
	/// </summary>
	public class NoValidCompressionException : Exception {
	}
}
