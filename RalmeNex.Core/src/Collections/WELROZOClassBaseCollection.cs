using System;
using System.ComponentModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace RalmeNex.Collections
{
	/// <summary>
	/// A bindable list of business objects that passes validation suppression, commit and XML
	/// reading and writing on to its items. The XML holds one element per item, named after the
	/// item type, inside an element named after the collection type.
	/// </summary>
	[Serializable]
	public class WELROZOClassBaseCollection<T> : BindingList<T>, IXmlSerializable where T : WELROZOClassBase, new()
	{
		private bool _suppressValidation = false;

		/// <summary>
		/// Set on every item, and on every item added while it is set.
		/// </summary>
		public bool SuppressValidation
		{
			get { return _suppressValidation; }
			set
			{
				_suppressValidation = value;
				foreach (T item in this) item.SuppressValidation = value;
			}
		}

		/// <summary>
		/// True when every item is valid.
		/// </summary>
		public bool IsValid
		{
			get
			{
				foreach (T item in this)
				{
					if (!item.IsValid) return false;
				}
				return true;
			}
		}

		public void Commit()
		{
			foreach (T item in this) item.Commit();
		}

		public T Find(Predicate<T> match)
		{
			foreach (T item in this)
			{
				if (match(item)) return item;
			}
			return null;
		}

		protected override void InsertItem(int index, T item)
		{
			if (_suppressValidation) item.SuppressValidation = true;
			base.InsertItem(index, item);
		}

		#region IXmlSerializable

		XmlSchema IXmlSerializable.GetSchema() { return null; }

		public void WriteXml(XmlWriter writer)
		{
			writer.WriteStartElement(GetType().Name);
			foreach (T item in this)
			{
				writer.WriteStartElement(typeof(T).Name);
				item.WriteXml(writer);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		public void ReadXml(XmlReader reader)
		{
			reader.MoveToContent();
			if (reader.IsEmptyElement)
			{
				reader.Read();
				return;
			}
			reader.ReadStartElement();
			while (reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == typeof(T).Name)
			{
				T item = new T();
				item.ReadXml(reader);
				reader.ReadEndElement();
				Add(item);
			}
			reader.ReadEndElement();
		}

		#endregion
	}
}
