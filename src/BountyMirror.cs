using System.Collections.Generic;

namespace PeldeBex.BountyBoard
{
    /// <summary>The client's copy of the board, as the server last synced it.</summary>
    internal sealed class BountyMirror
    {
        private List<BountyView> _all = new List<BountyView>();
        private int _version;

        /// <summary>Changes with every change, and is never -1.</summary>
        public int Version { get { return _version; } }
        public IReadOnlyList<BountyView> All { get { return _all; } }

        /// <summary>Replaces the list. The version only moves when a bounty differs.</summary>
        public void Apply(List<BountyView> views)
        {
            var next = views != null ? new List<BountyView>(views) : new List<BountyView>();
            if (SameAs(next)) return;
            _all = next;
            Bump();
        }

        public void Clear()
        {
            if (_all.Count == 0) return;
            _all = new List<BountyView>();
            Bump();
        }

        /// <summary>Null when the board has no bounty with this id.</summary>
        public BountyView Get(long id)
        {
            foreach (BountyView view in _all)
                if (view.Id == id) return view;
            return null;
        }

        private bool SameAs(List<BountyView> other)
        {
            if (other.Count != _all.Count) return false;
            for (int i = 0; i < other.Count; i++)
                if (!_all[i].Same(other[i])) return false;
            return true;
        }

        // Wraps to 0 rather than running into negative numbers.
        private void Bump() { _version = _version == int.MaxValue ? 0 : _version + 1; }
    }
}
