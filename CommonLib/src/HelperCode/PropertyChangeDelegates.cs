namespace CommonLib.HelperCode {
	/// <summary>
	/// This delegate is for when a value change is validatable
	/// </summary>
	public delegate void PropertyChangingEventHandler(string propertyName, object oldVal, object newVal);
}
