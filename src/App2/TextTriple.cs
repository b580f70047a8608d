/*
 * Holds three strings fixed at construction and exposes each both through a getter method and a
 * read-only property.
 */
namespace App2
{
    internal class TextTriple
    {
        private readonly string _key;
        private readonly string _label;
        private readonly string _path;

        public string GetKey()
        {
            return _key;
        }

        public string GetLabel()
        {
            return _label;
        }

        public string GetPath()
        {
            return _path;
        }

        // For the views' bindings.
        public string Key => _key;
        public string Label => _label;
        public string Path => _path;

        /// <summary>
        /// No argument is checked, so null strings are stored and returned as given.
        /// </summary>
        public TextTriple(string key, string label, string path)
        {
            _key = key;
            _label = label;
            _path = path;
        }
    }
}
