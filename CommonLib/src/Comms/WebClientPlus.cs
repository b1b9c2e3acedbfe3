/*
 * Extends WebClient to keep the most recent request and turn off automatic redirects. This lets a
 * caller read the status code and Location header of the response itself, including a redirect.
 */
using System;
using System.Net;
using System.Text;

namespace CommonLib.Comms;

public class WebClientPlus : WebClient
{
    private WebRequest _request;

    public WebClientPlus() { }

    public HttpStatusCode GetStatusCode()
    {
        if (_request == null)
        {
            throw new InvalidOperationException("Unable to retrieve the status code, maybe you haven't made a request yet.");
        }

        // Asks the base class for the response to the stored request; a non-HTTP response throws
        // the same error as having made no request.
        if (base.GetWebResponse(this._request) is HttpWebResponse response)
        {
            return response.StatusCode;
        }

        throw new System.InvalidOperationException("Unable to retrieve the status code, maybe you haven't made a request yet.");
    }

    public string DownloadStringUTF8(string address)
    {
        var srtValue = DownloadString(address);

        // Reads the downloaded text back as Windows-1252 bytes and decodes them as UTF-8, so "Ã©"
        // becomes bytes C3 A9 and then "é".
        var bytes = Encoding.GetEncoding(1252).GetBytes(srtValue);
        srtValue = Encoding.UTF8.GetString(bytes);

        return srtValue;
    }

    public string UploadStringUTF8(string url, string json)
    {
        var l = Encoding.UTF8.GetBytes(json);
        // This is the reverse step: UTF-8 bytes are turned into Windows-1252 characters, so "é"
        // becomes "Ã©" before UploadString encodes it.
        json = Encoding.GetEncoding(1252).GetString(l);

        return UploadString(url, json);
    }

    public string GetHeaderLocation()
    {
        if (_request == null)
        {
            throw new InvalidOperationException("Unable to retrieve the response uri, uri you haven't made a request yet.");
        }

        if (base.GetWebResponse(this._request) is HttpWebResponse response)
        {
            return response.Headers["Location"];
        }

        throw new InvalidOperationException("Unable to retrieve the response uri, maybe you haven't made a request yet.");
    }

    protected override WebRequest GetWebRequest(Uri address)
    {
        _request = base.GetWebRequest(address);

        if (_request is HttpWebRequest requestHttp)
        {
            // With redirects off, a 3xx reply is returned as the response, so its status code and
            // Location header stay readable.
            requestHttp.AllowAutoRedirect = false;
        }

        return this._request;
    }
}
