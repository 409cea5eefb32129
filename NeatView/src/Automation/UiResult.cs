/*
 * Carries an outcome built only through Success or Fail, since the constructor is private. With
 * stores a named value in Data, replacing any earlier one, and returns the same instance so calls
 * can be chained.
 */
using System.Collections.Generic;

namespace NeatView.Automation
{
    public class UiResult
    {
        private UiResult()
        {
            Data = new Dictionary<string, object>();
        }

        public bool Ok { get; private set; }

        public string Error { get; private set; }

        public string Message { get; private set; }

        public Dictionary<string, object> Data { get; private set; }

        public static UiResult Success() => new UiResult { Ok = true };

        public static UiResult Fail(string error, string message = null)
            => new UiResult { Ok = false, Error = error, Message = message };

        public UiResult With(string name, object value)
        {
            Data[name] = value;
            return this;
        }
    }
}
