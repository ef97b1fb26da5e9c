namespace BRILELIN.Common.Library.Enumerations
{
    /// <summary>
    /// A value type, so assignment copies it. Changing a copy leaves the original unchanged.
    /// default(MyKeyValue) has both strings null.
    /// </summary>
    public struct MyKeyValue
    {
        string _Key;
        string _Value;

        /// <summary>
        /// The parameters share the field names, so this. is required to reach the fields.
        /// </summary>
        public MyKeyValue(string _Key, string _Value)
        {
            this._Key = _Key;
            this._Value = _Value;
        }

        /// <summary>
        /// Gets or sets the _ key.
        /// </summary>
        /// <value>The _ key.</value>
        public string Key
        {
            get { return _Key; }
            set { _Key = value; }
        }
        /// <summary>
        /// Gets or sets the _ value.
        /// </summary>
        /// <value>The _ value.</value>
        public string Value
        {
            get { return _Value; }
            set { _Value = value; }
        }
    }
}
