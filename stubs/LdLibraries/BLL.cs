// Stand-in for the maker's BLL library: the IDisposable base of the business classes and their constants.
using System;

namespace BLL
{
    public class BllDisposable : IDisposable
    {
        public virtual void Dispose() { GC.SuppressFinalize(this); }
    }

    public static class Constants
    {
        /// <summary>The exchange operation of an auction file conversion.</summary>
        public const string gc_auction_operation = "AUC";
    }
}
