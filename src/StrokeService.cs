using System;
using System.Collections.Generic;

namespace PeldeBex.Rista
{
    // Where a line goes, as ClientState sees it. Off is drawing switched off.
    internal enum DrawMode { None, Shared, Private, Off }

    // Which lines a clear removes. The values go over the wire.
    internal enum ClearMode : byte { None = 0, All = 1, Owner = 2, Mine = 3 }

    // Why a change was not applied. The values go over the wire: add new ones at the end.
    internal enum Refusal : byte
    {
        None = 0,
        TooManyPoints = 1,
        Invalid = 2,
        OffMap = 3,
        BadColor = 4,
        BadWidth = 5,
        TooFast = 6,
        NotAdmin = 7,
    }

    internal static class RefusalText
    {
        public static string For(Refusal reason)
        {
            switch (reason)
            {
                case Refusal.None:          return "";
                case Refusal.TooManyPoints: return "That line has too many points: draw it in shorter pieces.";
                case Refusal.Invalid:       return "The server could not use that line.";
                case Refusal.OffMap:        return "That line runs off the map.";
                case Refusal.BadColor:      return "That colour is not in the palette.";
                case Refusal.BadWidth:      return "That line width is not known.";
                case Refusal.TooFast:       return "Drawing too fast: wait a moment.";
                case Refusal.NotAdmin:      return "Only an admin can clear other players' lines.";
                default:                    return "The server refused that.";
            }
        }
    }

    // A line as a client asks for it. The token lets the client match the server's answer.
    internal sealed class AddRequest
    {
        public int Token;
        public byte Color;
        public byte Width;
        public int[] Xs;
        public int[] Zs;
    }

    // Lines from the server. Reset replaces the receiver's copy instead of adding to it.
    internal sealed class StrokesMessage
    {
        public int Token;
        public bool Reset;
        public readonly List<Stroke> Strokes = new List<Stroke>();
    }

    internal struct AddOutcome
    {
        public Refusal Refused;
        public Stroke Stroke;
        public bool Ok => Stroke != null;
    }

    // The rules for changing a store, the same for the server and for a private store.
    internal sealed class StrokeService
    {
        // Ten lines at once, then two a second: more than a hand draws, less than a flood.
        public const double RateBurst = 10;
        public const double RatePerSecond = 2;

        private readonly RateLimiter _rate = new RateLimiter(RateBurst, RatePerSecond);

        public StrokeStore Store { get; } = new StrokeStore();

        public AddOutcome HandleAdd(long sender, long owner, string name, AddRequest request, double now, int today, bool limited)
        {
            if (request == null) return new AddOutcome { Refused = Refusal.Invalid };
            Refusal reason = Rules.Check(request.Xs, request.Zs, request.Color, request.Width);
            // Only a line that would be kept spends from the sender's bucket.
            if (reason == Refusal.None && limited && !_rate.TryTake(sender, now)) reason = Refusal.TooFast;
            if (reason != Refusal.None) return new AddOutcome { Refused = reason };

            // Copies, so the caller's arrays can't change a stored line later.
            var s = new Stroke
            {
                Id = Store.NextId, Owner = owner, Name = name ?? "",
                Color = request.Color, Width = request.Width, Day = today,
                Xs = (int[])request.Xs.Clone(), Zs = (int[])request.Zs.Clone(),
            };
            Store.Put(s);
            return new AddOutcome { Stroke = s };
        }

        // Removes the listed lines that are the asker's own, or any of them for an admin.
        public List<long> HandleErase(long owner, IList<long> ids, bool admin)
        {
            var removed = new List<long>();
            if (ids == null) return removed;
            foreach (long id in ids)
            {
                Stroke s = Store.Get(id);
                if (s != null && (admin || s.Owner == owner) && Store.Remove(id)) removed.Add(id);
            }
            return removed;
        }

        public List<long> HandleClear(long owner, ClearMode mode, long target, bool admin, out Refusal reason)
        {
            var removed = new List<long>();
            reason = Refusal.None;
            long whose;
            switch (mode)
            {
                case ClearMode.Mine:  whose = owner; break;
                case ClearMode.Owner: whose = target; break;
                case ClearMode.All:   whose = 0; break;
                default: reason = Refusal.Invalid; return removed;
            }
            // Only the own-lines case is open to everyone.
            if (mode != ClearMode.Mine && !admin) { reason = Refusal.NotAdmin; return removed; }
            foreach (Stroke s in Store.Snapshot())
                if ((mode == ClearMode.All || s.Owner == whose) && Store.Remove(s.Id)) removed.Add(s.Id);
            return removed;
        }

        public void Forget(long uid) { _rate.Forget(uid); }
    }
}
