// Stand-in for Windows' WUApiLib COM interop assembly: only the interfaces, and the members of
// them, that WindowsUpdateMonitor uses.
using System.Runtime.InteropServices;

namespace WUApiLib
{
    [ComImport, Guid("816858A4-260D-4260-933A-2585F1ABC76B")]
    public interface IUpdateSession
    {
        IUpdateSearcher CreateUpdateSearcher();
    }

    [ComImport, Guid("8F45ABF1-F9AE-4B95-A933-F0F66E5056EA")]
    public interface IUpdateSearcher
    {
        bool Online { get; set; }
        ISearchResult Search(string criteria);
    }

    [ComImport, Guid("D40CFF62-E08C-4498-941A-01E25F0FD33C")]
    public interface ISearchResult
    {
        IUpdateCollection Updates { get; }
    }

    [ComImport, Guid("07F7438C-7709-4CA5-B518-91279288134E")]
    public interface IUpdateCollection
    {
        int Count { get; }
    }

    [ComImport, Guid("ADE87BF7-7B56-4275-8FAB-B9B0E591844B")]
    public interface ISystemInformation
    {
        bool RebootRequired { get; }
    }
}
