/*
 * An IList of peer states that passes every member straight to a private List. It adds no checks,
 * so order, duplicates, null entries and out-of-range indexes behave exactly as they do for List.
 */
using System;
using System.Collections.Generic;

namespace RalmeNex.Crypto
{
	public class PeerSet : IList<PeerCommunicationState>
	{
		private List<PeerCommunicationState> _peers = null;

		public PeerSet()
		{
			_peers = new List<PeerCommunicationState>();
		}

		public int IndexOf(PeerCommunicationState item)
		{
			return _peers.IndexOf(item);
		}

		public void Insert(int index, PeerCommunicationState item)
		{
			_peers.Insert(index, item);
		}

		public void RemoveAt(int index)
		{
			_peers.RemoveAt(index);
		}

		public PeerCommunicationState this[int index]
		{
			get
			{
				return _peers[index];
			}
			set
			{
				_peers[index] = value;
			}
		}

		public void Add(PeerCommunicationState item)
		{
			_peers.Add(item);
		}

		public void Clear()
		{
			_peers.Clear();
		}

		public bool Contains(PeerCommunicationState item)
		{
			return _peers.Contains(item);
		}

		public void CopyTo(PeerCommunicationState[] array, int arrayIndex)
		{
			_peers.CopyTo(array, arrayIndex);
		}

		public int Count
		{
			get { return _peers.Count; }
		}

		public bool IsReadOnly
		{
			// Always writable; every mutator goes to the inner list.
			get { return false; }
		}

		public bool Remove(PeerCommunicationState item)
		{
			return _peers.Remove(item);
		}

		public IEnumerator<PeerCommunicationState> GetEnumerator()
		{
			return _peers.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
