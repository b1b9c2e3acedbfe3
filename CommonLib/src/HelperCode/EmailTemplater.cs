/*
 * Loads an HTML template from an Emails folder under a root directory and replaces each {{key}}
 * with its value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using CommonLib.HelperCode;

namespace CommonLib.HelperCode
{
	public class EmailTemplater
	{
		private readonly string _rootDirectory;

		public EmailTemplater(HttpContext context) : this(context.Server.MapPath("/"))
		{
		}

		public EmailTemplater(string pathToExecutingExe)
		{
			this._rootDirectory = pathToExecutingExe;
		}

		public virtual string GetEmailContent(string template, Dictionary<string, string> data)
		{
			if (string.IsNullOrEmpty(template))
				throw new ArgumentNullException("name");

			// Example: root "C:/site" and template "Welcome" read "C:/site/Emails/Welcome.html".
			string path = this._rootDirectory + "/Emails/" + template + ".html";
			if (!File.Exists(path))
				throw new FileNotFoundException(path);

			string source = File.ReadAllText(path);
			if (data != null)
			{
				foreach (KeyValuePair<string, string> keyValuePair in data)
				{
					// Placeholders without a matching key stay in the output, and values are
					// inserted verbatim.
					string oldValue = "{{" + keyValuePair.Key + "}}";
					string newValue = keyValuePair.Value;

					source = source.Replace(oldValue, newValue);
				}
			}
			return source;
		}
	}
}
