/*
 * Holds the paging values of one list response, read as integers from JSON, which Listing uses to
 * work out the next page to request. A missing key reads as int.MinValue, a null json leaves every
 * value at 0, and a value that is not an integer makes the constructor throw.
 */
namespace DravaVia.API.Data {
    public class PagingInfo : DravaViaDataObject {
        private int _currentPage;
        private int _offset;
        private int _rowsPerPage;
        private int _totalPages;
        private int _totalRows;

        public int CurrentPage {
            get {
                return _currentPage;
            }
        }
        public int Offset {
            get {
                return _offset;
            }
        }
        public int RowsPerPage {
            get {
                return _rowsPerPage;
            }
        }
        public int TotalPages {
            get {
                return _totalPages;
            }
        }
        public int TotalRows {
            get {
                return _totalRows;
            }
        }

        public PagingInfo(DravaViaAPI api, JsonObject json) : base(api, json) {
            if (json != null) {
                _currentPage = IntVal("current_page");
                _offset = IntVal("offset");
                _rowsPerPage = IntVal("rows_per_page");
                _totalPages = IntVal("total_pages");
                _totalRows = IntVal("total_rows");
            }
        }
    }
}
