namespace JohnDeereInterface
{
    using System.Collections.Generic;
    using System.Linq;

    public class JdParameterHelper
    {
        /// <summary>
        /// Convert
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        public static string CleanAuthorizationUri(string uri)
        {
            // remove all parameter after ?
            int queryStart = uri.IndexOf("?");
            if (queryStart < 0)
            {
                return uri;
            }
            return uri.Substring(0, queryStart);
        }

        /// <summary>
        /// Set JDparameter key to value, for example set count:15 from
        /// https://sandboxapi.deere.com/platform/fields;count=3?farmId=12345
        /// to
        /// https://sandboxapi.deere.com/platform/fields;count=15?farmId=12345
        /// </summary>
        /// <param name="url"></param>
        /// <param name="key">JD parameter </param>
        /// <param name="value">New value</param>
        /// <returns></returns>
        public static string AddJDParameterToUrl(string url, string key, string value)
        {
            //  /platform/organizations/{orgId}/clients{?page,count,in,sortDescending,sortBy}
            int index = -1;
            // Matrix parameters are looked up only after the first ';', so a key appearing earlier
            // in the path is not matched.
            int parameterListStartIndex = url.IndexOf(';');
            // This is a plain substring search, so a key that is part of a longer name or value
            // also matches.
            index = parameterListStartIndex >=0 ? url.IndexOf(key,parameterListStartIndex) : index;
            if (index < 0)
            {
                // the value does not exists, add it
                // find end of resource
                int queryStart = url.IndexOf('?');
                if (queryStart < 0)
                {
                    url = url + ";" + key + "=" + value;
                }
                else
                {
                    // A new matrix parameter goes before the query, keeping ';' parameters in the
                    // path part.
                    url = url.Substring(0, queryStart) + ";" + key + "=" + value + url.Substring(queryStart);
                }
            }
            else
            {
                // replace old value
                int start = index + key.Count() + 1;
                int end = url.IndexOf(";", start) - start;

                // the value ends where the query starts
                int queryEnd = url.IndexOf("?", start) - start;
                // The value ends at whichever of the next ';' or '?' comes first.
                if (queryEnd >= 0 && (end < 0 || queryEnd < end))
                {
                    end = queryEnd;
                }

                // there are no more parameter
                if (end < 0)
                {
                    end = url.Count() - start;
                }

                url = url.Remove(start, end);
                url = url.Insert(start, value);
            }

            return url;
        }

        /// <summary>
        /// read count and start from the url "count=25&start=50"
        /// </summary>
        /// <param name="url"></param>
        /// <param name="count"></param>
        /// <param name="start"></param>
        public static void GetJDPagingNumberFromToUrl(string url, out int count, out int start)
        {
            count = 0;
            start = 0;

            // Treating '?' and '&' as ';' reads matrix and query parameters alike; a later
            // occurrence overwrites an earlier one.
            foreach (var parameter in url.Replace('?',';').Replace('&',';').Split(';'))
            {
                try
                {
                    string[] pair = parameter.Split('=');
                    if (pair.Length > 1)
                    {
                        switch (pair[0])
                        {
                            case "count":
                                count = int.Parse(pair[1]);
                                break;

                            case "start":
                                start = int.Parse(pair[1]);
                                break;

                                // ignore all other parameter
                        }

                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// replace the first key=value pair in the url, or add it 
        /// </summary>
        /// <param name="url"></param>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string AddParameterToUrl(string url, string key, string value)
        {
            // Matches the first occurrence anywhere, path included, and as a substring of longer
            // names.
            int index = url.IndexOf(key);
            if (index < 0)
            {
                // no key found
                // add key value to end
                if (url.IndexOf("?") >= 0)
                {
                    url += '&';
                }
                else
                {
                    url += '?';
                }
                url = url + key + '=' + value;
            }
            else
            {
                int start = index + key.Count() + 1;
                // The value runs to the next '&' or to the end of the url.
                int length = url.IndexOf('&', start) - start;
                if (length < 0)
                {
                    length = url.Count() - start;
                }
                url = url.Remove(start, length);
                url = url.Insert(start, value);
            }

            return url;
        }
    }
}
