namespace DravaVia.API.Data {
    using System.Collections.Generic;

    public class Notifications : DravaViaDataObject {
        protected List<Note> _notes;
        protected List<TodoItem> _todos;

        public List<Note> Notes {
            get {
                return _notes;
            }
        }
        public List<TodoItem> Todos {
            get {
                return _todos;
            }
        }

        /// <summary>
        /// When json is given, both lists are non-null even if their keys are missing; with null
        /// json both stay null.
        /// </summary>
        public Notifications(DravaViaAPI api, JsonObject json) : base(api, json) {
            if (json != null) {
                if (Has("notes")) {
                    _notes = ListFromJson<Note>(json["notes"] as JsonArray);
                } else {
                    _notes = new List<Note>();
                }
                if (Has("todos")) {
                    _todos = ListFromJson<TodoItem>(json["todos"] as JsonArray);
                } else {
                    _todos = new List<TodoItem>();
                }
            }
        }
    }
}
