/*
 * Live value of a choice field: at most one selected child FieldBase, taken from the alternatives
 * its FieldChoiceInfo describes. Reads take a ReaderLock and changes a WriterLock on SyncRoot.
 * Length, offset, copy, load, save and traversal all delegate to the current child, giving 0 or
 * doing nothing when none is selected. Selection happens by name path through Choose, by
 * ResetToDefault, or from XML in _Load, and a selection made through Choose or ResetToDefault goes
 * through the Child setter so NotifyChanged fires.
 */
using System;

using TmpGUILib;
using DortaVo.Shared;
using MultiValue;

namespace DortaVo.Traffic.Middleware.Protocols
{
    public sealed class FieldChoice : FieldBase, IFieldContainer
    {
		/// <summary>
		/// Null when the choice has no alternatives, or when none was loaded or chosen.
		/// </summary>
		private FieldBase m_child;
		
		public FieldChoice(FieldChoiceInfo type, ProtocolPacket protocol, FieldBase parent) : base(type, protocol, parent)
		{
	    	if (Type.Default != null)
		    	m_child = Create(Type.Default);
		}
		
		/// <summary>
		/// Builds a fresh list of zero or one element on each call, so changes to the list do not
		/// affect the choice.
		/// </summary>
		public FieldCollection Fields
		{
	    	get
	    	{
				using (ReaderLock monitor = new ReaderLock(SyncRoot))
				{
					FieldCollection list = new FieldCollection();
				
					if (m_child != null) list.Add(m_child);
					return list;
			    }
	    	}
		}
		
		internal override string XmlTagName { get { return "fieldHolder"; } }
		
		public FieldBase Child
		{
	    	get
	    	{
				using (new ReaderLock(SyncRoot))
		    		return m_child;
	    	}
	    	// Records the old and new child under the writer lock but raises NotifyChanged after
	    	// releasing it; assigning the current child again returns early with no notification.
	    	set
	    	{
	    		FieldBase oldChild = null;
	    		FieldBase newChild = null;
	    		
				using (new WriterLock(SyncRoot))
				{
		    		if (m_child == value) return;
		    		oldChild = m_child; 
		    		newChild = value;
		    		m_child = value;
				}
				
				NotifyChanged("Child", oldChild, newChild);
	    	}
		}
		
		public FieldChoiceInfo Type { get { return base.Type as FieldChoiceInfo; } }
		
		/// <summary>
		/// Takes the part before the first dot as the alternative name and passes the rest to the
		/// new child, so "a.b.c" selects "a" and then calls Child.Choose("b.c"). The child is
		/// replaced only when its name differs, so choosing the current alternative keeps its
		/// values. An unknown name throws ArgumentException.
		/// </summary>
		public override void Choose(string path)
		{
	    	using(new WriterLock(SyncRoot))
	    	{
				string choice = path;
				
				int dot = path.IndexOf('.');
				
				if (dot != -1) 
				{
					choice = path.Substring(0, dot);
					path = path.Substring(dot + 1);
				}
			
				if (Child == null || Child.Type.Name != choice)
				{
					FieldBaseInfo info = Type.GetFieldInfo(choice);
					
					if (info == null)
						throw new ArgumentException( String.Format("{0} is not defined for choice field {1}", 
					                                           choice, 
					                                           Type));
					
					Child = Create(info, Protocol, this);
				}
			
				if (dot != -1) 
					Child.Choose(path);		
	    	}
		}

		public void Choose(FieldBaseInfo name)
		{
		    Choose(name.Name);
		}
		
		/// <summary>
		/// Keeps the existing child when it already is the default alternative and only resets its
		/// values; with no default the child is removed.
		/// </summary>
		public override void ResetToDefault()
		{
			using (new WriterLock(SyncRoot))
			{
				base.ResetToDefault();
				
				if (Type.Default == null)
				{
					Child = null;
				}
				else if (Child == null || Child.Type.Name != Type.Default.Name)
				{
					Child = Create(Type.Default, Protocol, this);
				}
				
				if (Child != null)
					Child.ResetToDefault();
			}
		}
		
		/// <summary>
		/// Beyond base equality, two choices match only if neither has a child or both children
		/// share the same type object; the children's values are not compared.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!base.Equals(obj))
				return false;
			
			FieldChoice otherChoice = obj as FieldChoice;

			if ((Child == null && otherChoice.Child != null) ||
			    (Child != null && otherChoice.Child == null))
			    return false;

			if (Child == null && otherChoice.Child == null)
			    return true;

			return Child.Type == otherChoice.Child.Type;
		}		
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
		
		public override int Length
		{
	    	get
	    	{
		    	using (new ReaderLock(SyncRoot))
		    	{
					if (Child != null)
					    return Child.Length;
					return 0;
				}
	    	}
		}
		internal override int CalculateLength()
		{
	    	using (new ReaderLock(SyncRoot))
	    	{
				if (Child != null)
					return Child.CalculateLength();
		    
				return 0;
			}
		}

		public override int OffsetFromRoot
		{
	    	get
	    	{
				using (new ReaderLock(SyncRoot))
				{
					if (Child != null)
						return Child.OffsetFromRoot;
					else
						return 0;
				}
			}
		}

		/// <summary>
		/// Locks the source for reading before locking this instance for writing. A new child is
		/// created only when the type differs, and then the source child's values are copied into
		/// it.
		/// </summary>
		public override void Copy(FieldBase other)
		{
			using(ReaderLock monitor = new ReaderLock(other.SyncRoot))
			using(WriterLock wrMonitor = new WriterLock(SyncRoot))
			{
				base.Copy(other);
				
				FieldChoice choice = other as FieldChoice;
				
				if (choice.Child != null)
				{
					if (Child == null || Child.Type != choice.Child.Type)
						Child = FieldBase.Create(choice.Child.Type, Protocol, this);
				}
				else
					Child = null;
					
				if (Child != null)
					Child.Copy(choice.Child);
			}
		}
		
		internal override void _PostLoad()
		{
			base._PostLoad();
			if (Child != null)
				Child._PostLoad();
		}
		internal override void _Load(TmpGUILib.IxXmlNode root, eSerializationOptions options)
		{
			MVValueSequence defaultOverride = null;
			
			// Read before taking the lock and passed to ProcessOverride together with the
			// override.
			bool tracked = root.GetAttribute("tracked") == "true";
			
			using(WriterLock monitor = new WriterLock(SyncRoot))
			{
				// Cleared so that only what the XML holds is kept; the first fieldHolder or field
				// node becomes the child and later ones are ignored.
				m_child = null;
				
				base._Load(root, options);
			
				
				foreach (IxXmlNode node in root.ChildrenSafe)
				{
					if (node.NodeName == "fieldHolder" || node.NodeName == "field")
					{
					    if (m_child == null)
					    {
							m_child = Create(this, node);
							if (m_child != null)
							    m_child._Load(node, options);
					    }

				    }
					else if (node.NodeName == "override")
					{
						// A later override node replaces an earlier one.
						defaultOverride = FieldBase.GetMVValue(node);
					}
				}
				
				// Apply override
				if (defaultOverride != null)
				{
					// An override always selects the default alternative before applying its
					// values, whatever child the XML loaded.
					Choose(Type.Default);
					ProcessOverride(defaultOverride, tracked);
				}
				else if (m_child == null && Type.Default != null)
					m_child = Create(Type.Default);
			}
		}

		public override TmpGUILib.IxXmlNode Save(eSerializationOptions options)
		{
			using (ReaderLock monitor = new ReaderLock(SyncRoot))
			{
				IxXmlNode root = base.Save(options);
				
				// subfields="select" is the attribute FieldContainerInfo.Parse checks in order to
				// build a FieldChoiceInfo again.
				root.SetAttribute("subfields", "select");
				if (Type.Default != null)
					root.SetAttribute("defaultSelect", Type.Default.Name);
				
				if (Child != null)
					root.AddChildInBack( Child.Save(options) );
				
				return root;
			}
		}
		public override void Save(System.IO.BinaryWriter writer, eSerializationOptions options)
		{
			using (ReaderLock monitor = new ReaderLock(SyncRoot))
			{
				base.Save(writer, options);
				
				if (Child != null)
					Child.Save(writer, options);
			}
		}
		
		/// <summary>
		/// Calls back with the child before descending into it; a false return from the callback
		/// stops the walk and is passed up.
		/// </summary>
		public override bool ForeachFieldBase(ForeachFieldHandler callback)
		{
			using (ReaderLock monitor = new ReaderLock(SyncRoot))
			{
				bool process = true;
				
				if (Child != null)
				{
					process = callback(Child);
					if (process)
						process = Child.ForeachFieldBase(callback);
				}
				
				return process;
			}
		}
	}
}
