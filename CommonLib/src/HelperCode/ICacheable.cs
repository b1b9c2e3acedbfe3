using Newtonsoft.Json;
using NGettext.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CommonLib.HelperCode
{
	/// <summary>
	/// Marks a class whose [Cache] properties CacheUtil saves and restores.
	/// </summary>
	public interface ICacheable
	{
	}

	#region Related Code
	/// <summary>
	/// Stores [Cache]-marked property values in one JSON file keyed "FullTypeName:PropertyName".
	/// The default path is relative to the working directory.
	/// </summary>
	public static class CacheUtil
	{
		private static string _cacheFileLocation = "./PropertyCache";

		internal static Dictionary<string, object> Cache = new();

		/// <summary>
		/// Gets or sets the cache file location and will try to load from it immediately (so make sure you don't save after setting this property and clobber a different cache file)
		/// </summary>
		public static string CacheFileLocation
		{
			get
			{
				return _cacheFileLocation;
			}
			set
			{
				_cacheFileLocation = value;
				tryLoadCacheFromDisk();
			}
		}

		static CacheUtil()
		{
			// Runs on first use of the class, so an existing file is loaded before any save
			// rewrites it.
			tryLoadCacheFromDisk();
		}

		/// <summary>
		/// Saves all items that are marked cacheable for the parent into the cache and saves it to disk
		/// </summary>
		public static void CacheValues(this ICacheable value)
		{
			SaveCachableValues(value);
		}

		/// <summary>
		/// Saves all items that are marked cacheable for the parent into the cache and saves it to disk
		/// </summary>
		/// <param name="value">The value.</param>
		/// <exception cref="ArgumentNullException">value</exception>
		public static void SaveCachableValues<T>(T value) where T : class
		{
			if (value == null)
			{
				throw new ArgumentNullException(nameof(value));
			}

			// The runtime type name is used, so a subclass stores its values under its own key,
			// not the base's.
			string parentToString = value.GetType().ToString();
			// Only public instance properties are scanned, even though the attribute may also be
			// placed on fields.
			foreach (PropertyInfo property in value.GetType().GetProperties())
			{
				CacheAttribute? cacheAttribute = property.GetCustomAttribute<CacheAttribute>();
				if (cacheAttribute != null)
				{
					string setting = property.Name;
					lock (Cache)
					{
						Cache.Upsert(parentToString + ":" + setting, property.GetValue(value));
					}
				}
			}

			// The whole cache is rewritten on every save, including entries of other types.
			saveCacheToDisk();
		}

		/// <summary>
		/// Restores all fields / properties that are marked cacheable for the parent from the cache
		/// </summary>
		/// <param name="parent">The parent.</param>
		public static void RestoreFromCache(this ICacheable parent)
		{
			PopulateFromCache(parent);
		}

		/// <summary>
		/// Restores all fields / properties that are marked cacheable for the parent from the cache
		/// </summary>
		/// <param name="parent">The parent.</param>
		public static void PopulateFromCache<T>(T parent) where T : class
		{
			string parentToString = parent.GetType().ToString();
			
			// Restored in ascending Order. Properties with no explicit order use int.MaxValue and
			// come last, so give earlier orders to properties that others depend on.
			var properties = parent.GetType().GetProperties().Where(p => p.GetCustomAttribute<CacheAttribute>() != null)
				.OrderBy(p => p.GetCustomAttribute<CacheAttribute>().Order);

			foreach (PropertyInfo property in properties)
			{
				var cacheAttribute = property.GetCustomAttribute<CacheAttribute>();
				string setting = property.Name;
				try
				{
					bool cacheValueUsed = false;
					if (Cache.TryGetValue(parentToString + ":" + setting, out object cacheValue))
					{
						try
						{
							tryPopulate(parent, property, cacheValue);
							cacheValueUsed = true;
						}
						catch (Exception ex)
						{
							logTryPopulateError<T>(property, ex);
						}
					}

					// Falls back to the attribute default when no entry exists or the cached value
					// failed to apply. A null default leaves the property as it is.
					if (!cacheValueUsed && cacheAttribute!.Value != null)
					{
						tryPopulate(parent, property, cacheAttribute.Value);
					}
				}
				catch (Exception e)
				{
					logTryPopulateError<T>(property, e);
				}
			}
		}

		private static void logTryPopulateError<T>(PropertyInfo prop, Exception ex) where T : class
		{
			try
			{
				// A type mismatch is only a warning. Other failures are logged as errors, and the
				// whole cache is attached to each log.
				if (ex is ArgumentException)
				{
					Telemetry.Warn("Unable to restore the given cached value as the type isn't compatible",
						"type", typeof(T).ToString(), "property", prop.Name, "cache", JsonConvert.SerializeObject(Cache));
				}
				else
				{
					Telemetry.TrackException(ex, false, "type", typeof(T).ToString(), "property", prop.Name, "cache", JsonConvert.SerializeObject(Cache));
					Telemetry.Error("Error when populating from cache. This might result in incorrect state!",
						"type", typeof(T).ToString(), "property", prop.Name, "cache", JsonConvert.SerializeObject(Cache));
				}
			}
			catch (Exception)
			{ } //Telemetry might have its own errors
		}

		/// <summary>
		/// Clears the cache.
		/// </summary>
		public static void ClearCache()
		{
			lock (Cache)
			{
				Cache.Clear();
			}
			saveCacheToDisk();
		}

		private static bool tryLoadCacheFromDisk()
		{
			if (File.Exists(CacheFileLocation))
			{
				try
				{
					// The load replaces the entire dictionary, and values come back as JSON types
					// such as long, double or string. A file that fails to parse leaves the
					// in-memory cache unchanged.
					Cache = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(CacheFileLocation)) ?? new Dictionary<string, object>();
					return true;
				}
				catch { }
			}

			return false;
		}

		private static void saveCacheToDisk()
		{
			try
			{
				string jsonString = "";
				lock (Cache)
				{
					jsonString = JsonConvert.SerializeObject(Cache, Formatting.Indented);
				}

				// IO and invalid-operation failures are ignored so a locked file does not fail the
				// caller. Access denial is rethrown with a translated message naming the file.
				File.WriteAllText(CacheFileLocation, jsonString);
			}
			catch (InvalidOperationException) { } //Ignore
			catch (IOException) { } //Ignore
			catch (UnauthorizedAccessException ex)
			{
				throw new UnauthorizedAccessException(Translation._("Unable to write to {0}. \nPlease delete that file to fix this error.", CacheFileLocation), ex);
			}
		}

		/// <summary>
		/// Attempts to populate the given property from a cache value. If the property type differs, it will attempt to convert the cache value to the property type, otherwise will throw an exception
		/// </summary>
		public static void tryPopulate<T>(T parent, PropertyInfo prop, object val) where T : class
		{
			if (prop.PropertyType.IsEnum)
			{
				// Json.NET writes enums as numbers by default, and ToObject maps a number back to
				// the enum. A string name here throws ArgumentException.
				val = Enum.ToObject(prop.PropertyType, val);
			}

			// Json.NET writes non-finite doubles as the strings "Infinity" and "NaN". These are
			// mapped back explicitly instead of through culture-dependent parsing.
			if (prop.PropertyType == typeof(double)) //i don't quite get why this is needed but ok
			{
				if (val?.ToString() == "Infinity")
				{
					val = double.PositiveInfinity;
				}
			}

			if (prop.PropertyType == typeof(double)) //i don't quite get why this is needed but ok
			{
				if (val?.ToString() == "NaN")
				{
					val = double.NaN;
				}
			}

			// A colour comes back as text and is parsed with ColorConverter. Text that cannot be
			// parsed is logged and leaves the property unchanged.
			if (prop.PropertyType == typeof(System.Windows.Media.Color))
			{
				if (val != null)
				{
					try
					{
						val = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(val.ToString());
					}
					catch (Exception ex)
					{
						Telemetry.TrackException(ex, false);
						return; // ignore
					}
				}
			}
			// ChangeType turns a stored long into int and similar types. Values that are not
			// IConvertible, such as JSON arrays, throw, and the caller logs the failure.
			prop.SetValue(parent, Convert.ChangeType(val, prop.PropertyType));
		}
	}

    /// <summary>
    /// The parameterless form has no default value (Value is null) and sorts last (Order
    /// int.MaxValue).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class CacheAttribute : Attribute
	{
		private readonly object _value;

		public CacheAttribute()
		{ }

		public CacheAttribute(object defaultValue, int order = int.MaxValue) : this()
		{
			this._value = defaultValue;
			this.Order = order;
		}

		/// <summary>
		/// Virtual so that a subclass can compute the default instead of fixing it at declaration.
		/// </summary>
		public virtual object Value => this._value;

		public int Order { get; } = int.MaxValue;
	}
	#endregion
}
