// Stand-in for the maker's brirelio.Next library: only the members that src/ calls.
using System;

namespace brirelio.Next.Log
{
    public interface ILogger
    {
        void WriteDebug(string info);
        void WriteInfo(string info);
        void WriteError(Exception ex);
    }
}
