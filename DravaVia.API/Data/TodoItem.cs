using System;

namespace DravaVia.API.Data
{
    public class TodoItem : DravaViaDataObject
    {
        private string _body,_title;
        public string Uid { get { return StringVal("uid"); } }
        public string Title { get { return _title; } }
        public string Body { get { return _body; } }
        private Contact _contact;
        public Contact Contact { get { return _contact; } }
        private PhoneNumber _number;
        public PhoneNumber Number { get { return _number; } }
        private DateTime _dueAt;
        public DateTime DueAt { get { return _dueAt; } }
        private string _avatar;
        public string Avatar { get { return _avatar; } }
        private string _creator;
        public string Creator { get { return _creator; } }

        /// <summary>
        /// With null JSON nothing is copied, leaving the strings, Contact and Number null and DueAt
        /// at DateTime.MinValue.
        /// </summary>
        public TodoItem(DravaViaAPI api, JsonObject json) : base(api,json) {
            if (json != null) {
                _body = StringVal("note");
                _title = StringVal("title");
                _dueAt = DateTimeVal("due_at");
                // Contact and number objects are created only when their keys exist; otherwise
                // those properties stay null.
                if (Has("contact")) _contact = new Contact(api, Child("contact"));
                if(Has("number")) _number = new PhoneNumber(api, Child("number"));
                _creator = StringVal("creator");
                _avatar = StringVal("avatar");
            }
        }

        public void ShowInBrowser()
        {
            api.OpenUrl("portal://todo/details?uid=" + this.Uid);
        }
    }
}
