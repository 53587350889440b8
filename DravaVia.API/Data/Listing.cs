/*
 * Loads one page at a time of a server list and turns each returned item into a T by calling its
 * (api, json) constructor. Load fetches the first page, and the paging methods and Refresh reuse
 * the PagingInfo from the last response, so they do nothing until a first response has arrived.
 * Each response replaces Items, raises ListingReady and then runs and clears the callbacks queued
 * by WhenLoaded. Refresh waits on a one-shot timer, and Reset stops that timer and clears the
 * loaded state.
 */
namespace DravaVia.API.Data {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;

    public class Listing<T> : IListing, IEnumerable<T> {
        public event ListingDelegate<T> ListingReady;

        private DravaViaAPI api;
        private List<T> items;
        private String url;
        /// <summary>
        /// Set only when a response arrives; IsLoaded depends on it being non-null.
        /// </summary>
        private PagingInfo currentInfo;

        public bool IsLoaded {
            get {
                return currentInfo != null;
            }
        }

        public List<T> Items {
            get {
                return items;
            }
        }

        public PagingInfo PagingInfo {
            get {
                return currentInfo;
            }
        }

        /// <summary>
        /// Callbacks waiting for the next response; they are cleared once that response has run
        /// them.
        /// </summary>
        List<ListingDelegate<T>> whenLoadedSignals = new List<ListingDelegate<T>>();


        public Listing(DravaViaAPI api, string relative_url) {
            this.api = api;
            url = relative_url;
        }

        void loadData(int page, int items_per_page) {
            api.CallApi(url, DravaViaAPI.MkArgs("page", page).Put("items", items_per_page), (res) => {
                try {
                    // A new list is created for each response, so a list taken from Items earlier
                    // keeps the old page.
                    items = new List<T>();
                    // A response without "paging" still gives a PagingInfo, built from null json
                    // with every value 0, so IsLoaded becomes true anyway.
                    currentInfo = new PagingInfo(api, Generics.Get<JsonObject>(res, "paging", null));

                    var itms = Generics.Get<JsonArray>(res, "items", new JsonArray());
                    foreach (var r in itms) {
                        try {
                            var rs = r as JsonObject;
                            // Unlike ListFromJson, non-public constructors are accepted too; an
                            // item that fails to construct is logged and skipped.
                            var itm = Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { api, rs }, null);
                            items.Add((T)itm);
                        } catch (Exception xe) {
                            api.RaiseLog(xe);
                        }
                    }

                    if (ListingReady != null) {
                        ListingReady(items, currentInfo);
                    }

                    // Queued callbacks run after the event, each with the same list and paging
                    // info.
                    foreach (var s in whenLoadedSignals) {
                        s(items, currentInfo);
                    }
                    whenLoadedSignals.Clear();
                } catch (Exception e) {
                    // An exception from any handler is logged, and for a handler call this also
                    // skips whatever steps come after it.
                    api.RaiseLog(e);
                }
            });
        }

        /// <summary>
        /// After Reset the listing counts as not loaded, so paging calls and Refresh, a pending one
        /// too, do nothing until Load.
        /// </summary>
        public void Reset() {
            DravaViaAPI.StopTimer(_refresher);
            items = null;
            currentInfo = null;
        }

        public void Load(int items_per_page) {
            loadData(1, items_per_page);
        }

        Timer _refresher;
        void refreshCB(object state) {
            // Reloads the page number and page size held in the last PagingInfo.
            loadData(this.currentInfo.CurrentPage, this.currentInfo.RowsPerPage);
        }

        public void Refresh() {
            Refresh(500);
        }
        public void Refresh(int delayMs) {
            if (!IsLoaded) { return; }
            // A pending refresh is cancelled first, so calls in quick succession collapse into one
            // reload that fires delayMs after the last call.
            DravaViaAPI.StopTimer(_refresher);
            _refresher = new Timer(refreshCB, null, delayMs, Timeout.Infinite);
        }
        public void FirstPage() {
            if (IsLoaded) {
                // Load always asks for page 1.
                Load(currentInfo.RowsPerPage);
            }
        }
        public void LastPage() {
            if (IsLoaded) {
                loadData(currentInfo.TotalPages, currentInfo.RowsPerPage);
            }
        }
        public void PrevPage() {
            if (IsLoaded) {
                // Page numbers are taken from the last response; for example, a current page of 3
                // requests page 2 here and page 4 in NextPage.
                loadData(currentInfo.CurrentPage - 1, currentInfo.RowsPerPage);
            }
        }
        public void NextPage() {
            if (IsLoaded) {
                loadData(currentInfo.CurrentPage + 1, currentInfo.RowsPerPage);
            }
        }
        public void GotoPage(int page) {
            if (IsLoaded) {
                loadData(page, currentInfo.RowsPerPage);
            }
        }

        /// <summary>
        /// Simple enumeration code: the implemented function
        /// </summary>
        /// <returns></returns>
        public IEnumerator<T> GetEnumerator() {
            // Before any load there is nothing to enumerate, so an empty list is created and Items
            // stops being null afterwards.
            if (items == null) {
                items = new List<T>();
            }
            return items.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() {
            if (items == null) {
                items = new List<T>();
            }
            return items.GetEnumerator();
        }

        /// <summary>
        /// Can be used to register a function that is called as soon as item data is available
        /// </summary>
        /// <param name="loaded"></param>
        public void WhenLoaded(ListingDelegate<T> loaded) {
            // When the listing is already loaded, the callback runs at once on the caller's
            // thread; otherwise it waits for the next response.
            if (IsLoaded) {
                loaded(items, currentInfo);
            } else {
                whenLoadedSignals.Add(loaded);
            }
        }
    }
}
