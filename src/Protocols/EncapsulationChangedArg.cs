using System;
using Ixlevik.RpFramework.Metaschema;
using MultiValue;
using DortaVo.Shared;
using TmpGUILib;

namespace DortaVo.Traffic.Middleware.Protocols
{
	/// <summary>
	/// Arguments of the <code>EncapsulationChanged</code> event.
	/// </summary>
	public class EncapsulationChangedArg
	{
		/// <summary />
		public readonly Object Target;
		/// <summary />
		public readonly eEncapsulationChangeType ChangeType;
		/// <summary />
		public readonly String PropertyName;
		/// <summary />
		public readonly Object OldValue;
		/// <summary />
		public readonly Object NewValue;

		// --------------------------------------------------
		/// <summary>
		/// Initializes a new instance of the <see cref="EncapsulationChangedArg"/> class.
		/// </summary>
		/// <param name="target">The target.</param>
		/// <param name="changeType">Type of the change.</param>
		/// <param name="propertyName">Name of the property.</param>
		/// <param name="oldValue">The old value.</param>
		/// <param name="newValue">The new value.</param>
		public EncapsulationChangedArg(
			Object target,
			eEncapsulationChangeType changeType,
			String propertyName,
			Object oldValue,
			Object newValue)
		{
			// All fields are readonly and set only here, so an instance never changes after it is
			// raised. Old and new values are held as object, which boxes value types.
			Target = target;
			ChangeType = changeType;
			PropertyName = propertyName;
			OldValue = oldValue;
			NewValue = newValue;
		}
	} // end of class EncapsulationChangedArg
}
