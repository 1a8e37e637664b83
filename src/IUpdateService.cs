/*
 * Contract for update checks by key, version and product id, optionally with krs.
 */
namespace OBRODOR.Updates
{
    public interface IUpdateService
    {
        string UpdateCheck(string key, string version, string productId);
        string UpdateCheckPity(string key, string version, string productId, string krs);
    }
}
