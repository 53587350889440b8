/*
 * Describes paged navigation: Load takes the items per page, then pages move by one step, jump to
 * either end or to a numbered page, or refresh.
 */
using DravaVia.API.Data;

namespace DravaVia.API
{
    public interface IListing
    {
        bool IsLoaded { get; }
        void Reset();
        void Load(int items_per_page);
        void Refresh();
        void FirstPage();
        void LastPage();
        void PrevPage();
        void NextPage();
        void GotoPage(int page);
    }
}
