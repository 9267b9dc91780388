using System;

namespace Velledex.FoundationFieldbus
{
	/// <summary>
	/// Flags indicating the class of a parameter.
	/// </summary>
	[Flags]
	public enum ParameterClass
	{
		/// <summary>
		/// The parameter has a Diagnostic class.
		/// </summary>
		Diagnostic = 1,

		/// <summary>
		/// The parameter has a Dynamic class.
		/// </summary>
		Dynamic = 2,

		/// <summary>
		/// The parameter has a Service class.
		/// </summary>
		Service = 4,

		/// <summary>
		/// The parameter has a Local class.
		/// </summary>
		Local = 4096,

		/// <summary>
		/// The parameter has an Input class.
		/// </summary>
		Input = 8192,

		/// <summary>
		/// The parameter has an Output class.
		/// </summary>
		Output = 16384,

		/// <summary>
		/// The parameter has a Contained class.
		/// </summary>
		Contained = 0x8000,

		/// <summary>
		/// The parameter has an Operate class.
		/// </summary>
		Operate = 0x10000,

		/// <summary>
		/// The parameter has an Alarm class.
		/// </summary>
		Alarm = 0x20000,

		/// <summary>
		/// The parameter has a Tune class.
		/// </summary>
		Tune = 0x40000
	}
}
