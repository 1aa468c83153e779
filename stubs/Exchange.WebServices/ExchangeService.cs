// Stand-in for the EWS Managed API (Microsoft.Exchange.WebServices.Data): only the members that ZallaVo calls,
// talking to stubs/ExchangeServer over HTTP. This file: the service, credentials, tracing, responses and errors.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data;

public sealed class WebCredentials
{
	private readonly string user;
	private readonly string password;
	private readonly string domain;

	public WebCredentials(string username, string password, string domain)
	{
		user = username;
		this.password = password;
		this.domain = domain;
	}

	// Sent preemptively, so that a refusal comes back as a 401 response.
	internal string AuthorizationHeader()
	{
		string name = string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
		return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(name + ":" + password));
	}
}

public interface ITraceListener
{
	void Trace(string traceType, string traceMessage);
}

[Flags]
public enum TraceFlags
{
	/// <summary>
	/// The library defines many more trace flags; the stub reads only
	/// AutodiscoverResponseHttpHeaders, and All sets every bit.
	/// </summary>
	AutodiscoverResponseHttpHeaders = 1, All = -1
}

public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);

public class ExchangeService
{
	public Uri Url { get; set; }
	public WebCredentials Credentials { get; set; }
	public bool UseDefaultCredentials { get; set; }
	public ITraceListener TraceListener { get; set; }
	public TraceFlags TraceFlags { get; set; }
	public bool TraceEnabled { get; set; }

	public ServiceResponseCollection<ServiceResponse> LoadPropertiesForItems(IEnumerable<Item> items, PropertySet propertySet)
	{
		List<Item> list = items.ToList();
		XElement answer = Call("GetItems", propertySet.ToXml(), list.Select(i => new XElement("Item", new XAttribute("Id", i.Id.UniqueId))));
		return LoadEach(answer, list);
	}

	public ServiceResponseCollection<GetAttachmentResponse> GetAttachments(Attachment[] attachments, BodyType? bodyType,
		IEnumerable<PropertyDefinitionBase> additionalProperties)
	{
		XElement answer = Call("GetAttachments", attachments.Select(a => new XElement("Att", new XAttribute("Id", a.Id))));
		return Responses(answer, (r, i) =>
		{
			XElement content = r.Element("Att");
			FileAttachment file = attachments[i] as FileAttachment;
			if (content != null && file != null)
			{
				file.Content = Convert.FromBase64String(content.Value);
			}
			return new GetAttachmentResponse(r);
		});
	}

	public ServiceResponseCollection<ServiceResponse> CreateItems(IEnumerable<Item> items, FolderId parentFolderId,
		MessageDisposition? messageDisposition, SendInvitationsMode? sendInvitationsMode)
	{
		List<Item> list = items.ToList();
		XElement answer = Call("CreateItems", parentFolderId.ToXml("Folder"), list.Select(i => i.ToXml()));
		return LoadEach(answer, list);
	}

	public ServiceResponseCollection<ServiceResponse> DeleteItems(IEnumerable<ItemId> itemIds, DeleteMode deleteMode,
		SendCancellationsMode? sendCancellationsMode, AffectedTaskOccurrence? affectedTaskOccurrences)
	{
		XElement answer = Call("DeleteItems", itemIds.Select(id => new XElement("Item", new XAttribute("Id", id.UniqueId))));
		return Responses(answer, (r, i) => new ServiceResponse(r));
	}

	public ChangeCollection<FolderChange> SyncFolderHierarchy(FolderId syncFolderId, PropertySet propertySet, string syncState)
	{
		XElement answer = Call("SyncFolderHierarchy", syncFolderId.ToXml("Folder"), propertySet.ToXml(), new XElement("State", syncState));
		var changes = new ChangeCollection<FolderChange>((string)answer.Attribute("State"), (bool)answer.Attribute("More"));
		foreach (XElement change in answer.Elements("Change"))
		{
			XElement folder = change.Element("Folder");
			changes.Add(new FolderChange((ChangeType)Enum.Parse(typeof(ChangeType), (string)change.Attribute("Type")),
				new FolderId((string)change.Attribute("Id")), folder == null ? null : new Folder(this, folder)));
		}
		return changes;
	}

	// Asks http://DOMAIN/autodiscover/autodiscover.xml, DOMAIN being the address's part after '@' as written.
	public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
	{
		int at = emailAddress == null ? -1 : emailAddress.IndexOf('@');
		if (at < 0)
		{
			throw new AutodiscoverLocalException("The e-mail address '" + emailAddress + "' has no domain.");
		}
		// The EWS Managed API tries HTTPS endpoints first and falls back to other lookups; this
		// stub asks only this one plain HTTP address.
		var url = new Uri("http://" + emailAddress.Substring(at + 1) + "/autodiscover/autodiscover.xml");
		var request = new XElement("Autodiscover", new XElement("Request", new XElement("EMailAddress", emailAddress)));
		for (int hop = 0; hop < 10; hop++)
		{
			HttpWebResponse response;
			try
			{
				response = Send(url, request);
			}
			catch (WebException e)
			{
				response = e.Response as HttpWebResponse;
				if (response == null)
				{
					throw new AutodiscoverLocalException("The Autodiscover service couldn't be located. " + e.Message, e);
				}
			}
			using (response)
			{
				TraceHeaders(response);
				int status = (int)response.StatusCode;
				if (status >= 300 && status < 400)
				{
					string location = response.Headers[HttpResponseHeader.Location];
					if (location == null || validateRedirectionUrlCallback == null || !validateRedirectionUrlCallback(location))
					{
						throw new AutodiscoverLocalException("Autodiscover blocked a potentially insecure redirection to " + location + ".");
					}
					url = new Uri(url, location);
					continue;
				}
				if (status != 200)
				{
					throw new AutodiscoverLocalException("The Autodiscover service answered " + status + " " + response.StatusDescription + ".");
				}
				XElement answer;
				try
				{
					answer = XElement.Load(response.GetResponseStream());
				}
				catch (XmlException e)
				{
					throw new AutodiscoverLocalException("The Autodiscover answer is not valid XML.", e);
				}
				string ewsUrl = (string)answer.Element("EwsUrl");
				if (ewsUrl == null)
				{
					throw new AutodiscoverLocalException("Autodiscover failed: " + (string)answer.Element("Error"));
				}
				Url = new Uri(ewsUrl);
				return;
			}
		}
		throw new AutodiscoverLocalException("Autodiscover gave up after too many redirections.");
	}

	// Posts <Request Op="..."> to Url; a transport failure is a ServiceRequestException, an error answer a ServiceResponseException.
	internal XElement Call(string operation, params object[] content)
	{
		if (Url == null)
		{
			throw new InvalidOperationException("The Url property on the ExchangeService object must be set.");
		}
		XElement answer;
		try
		{
			using (HttpWebResponse response = Send(Url, new XElement("Request", new XAttribute("Op", operation), content)))
			{
				answer = XElement.Load(response.GetResponseStream());
			}
		}
		catch (WebException e)
		{
			throw new ServiceRequestException("The request failed. " + e.Message, e);
		}
		catch (XmlException e)
		{
			throw new ServiceRequestException("The response received from the service didn't contain valid XML.", e);
		}
		if ((string)answer.Attribute("Result") == "Error")
		{
			throw new ServiceResponseException(new ServiceResponse(answer));
		}
		return answer;
	}

	private HttpWebResponse Send(Uri url, XElement body)
	{
		var request = (HttpWebRequest)WebRequest.Create(url);
		request.Method = "POST";
		request.ContentType = "text/xml; charset=utf-8";
		request.AllowAutoRedirect = false;
		if (UseDefaultCredentials)
		{
			request.UseDefaultCredentials = true;
		}
		else if (Credentials != null)
		{
			request.Headers[HttpRequestHeader.Authorization] = Credentials.AuthorizationHeader();
		}
		byte[] data = Encoding.UTF8.GetBytes(body.ToString(SaveOptions.DisableFormatting));
		using (Stream stream = request.GetRequestStream())
		{
			stream.Write(data, 0, data.Length);
		}
		return (HttpWebResponse)request.GetResponse();
	}

	private void TraceHeaders(HttpWebResponse response)
	{
		if (!TraceEnabled || TraceListener == null || (TraceFlags & TraceFlags.AutodiscoverResponseHttpHeaders) == 0)
		{
			return;
		}
		var text = new StringBuilder();
		text.AppendFormat("HTTP/{0} {1} {2}\r\n", response.ProtocolVersion, (int)response.StatusCode, response.StatusDescription);
		foreach (string name in response.Headers)
		{
			text.AppendFormat("{0}: {1}\r\n", name, response.Headers[name]);
		}
		TraceListener.Trace(TraceFlags.AutodiscoverResponseHttpHeaders.ToString(), text.ToString());
	}

	private static ServiceResponseCollection<ServiceResponse> LoadEach(XElement answer, List<Item> items)
	{
		return Responses(answer, (r, i) =>
		{
			items[i].Load(r.Element("Item"));
			return new ServiceResponse(r);
		});
	}

	private static ServiceResponseCollection<T> Responses<T>(XElement answer, Func<XElement, int, T> make) where T : ServiceResponse
	{
		var result = new ServiceResponseCollection<T>();
		foreach (XElement r in answer.Elements("R"))
		{
			result.Add(make(r, result.Count));
		}
		return result;
	}
}

public enum ServiceResult
{
	Success, Warning, Error
}

public enum ServiceError
{
	NoError, ErrorFolderExists, ErrorFolderNotFound, ErrorInternalServerError, ErrorInvalidRequest,
	ErrorInvalidSyncStateData, ErrorItemNotFound
}

public class ServiceResponse
{
	internal ServiceResponse(XElement r)
	{
		ServiceResult result;
		ServiceError error;
		Result = Enum.TryParse((string)r.Attribute("Result"), out result) ? result : ServiceResult.Success;
		ErrorCode = Result == ServiceResult.Success ? ServiceError.NoError
			: Enum.TryParse((string)r.Attribute("Code"), out error) ? error : ServiceError.ErrorInternalServerError;
		ErrorMessage = (string)r.Attribute("Msg");
	}

	public ServiceResult Result { get; }
	public ServiceError ErrorCode { get; }
	public string ErrorMessage { get; }
}

public sealed class GetAttachmentResponse : ServiceResponse
{
	internal GetAttachmentResponse(XElement r) : base(r)
	{
	}
}

/// <summary>
/// Unlike the library's collection, this one does not implement IEnumerable&lt;TResponse&gt;, so
/// callers must use Count and the indexer instead of foreach or LINQ.
/// </summary>
public sealed class ServiceResponseCollection<TResponse> where TResponse : ServiceResponse
{
	private readonly List<TResponse> responses = new List<TResponse>();

	internal ServiceResponseCollection()
	{
	}

	public int Count => responses.Count;
	public TResponse this[int index] => responses[index];

	public ServiceResult OverallResult => responses.Any(r => r.Result == ServiceResult.Error) ? ServiceResult.Error
		: responses.Any(r => r.Result == ServiceResult.Warning) ? ServiceResult.Warning : ServiceResult.Success;

	internal void Add(TResponse response) => responses.Add(response);
}

public class ServiceRequestException : Exception
{
	internal ServiceRequestException(string message, Exception innerException) : base(message, innerException)
	{
	}
}

public class ServiceResponseException : Exception
{
	/// <summary>
	/// The response only builds the message; unlike the library's exception, this one keeps no
	/// Response or ErrorCode property for callers to inspect.
	/// </summary>
	internal ServiceResponseException(ServiceResponse response) : base(response.ErrorCode + ": " + response.ErrorMessage)
	{
	}
}

public class AutodiscoverLocalException : Exception
{
	internal AutodiscoverLocalException(string message, Exception innerException = null) : base(message, innerException)
	{
	}
}

// Reads and writes property values in the wire format (see stubs/ExchangeServer/Mailbox.cs).
internal interface IXmlValue
{
	void Read(XElement e);
	void Write(XElement e);
}

internal static class Xml
{
	internal static XAttribute Attr(string name, object value) => value == null ? null : new XAttribute(name, value);

	internal static object Read(XElement e, Type type)
	{
		type = Nullable.GetUnderlyingType(type) ?? type;
		if (type == typeof(string))
		{
			return e.Value;
		}
		if (type == typeof(DateTime))
		{
			return XmlConvert.ToDateTime(e.Value, XmlDateTimeSerializationMode.Utc);
		}
		if (type == typeof(bool))
		{
			return XmlConvert.ToBoolean(e.Value);
		}
		if (type == typeof(short))
		{
			return XmlConvert.ToInt16(e.Value);
		}
		if (type == typeof(byte[]))
		{
			return Convert.FromBase64String(e.Value);
		}
		if (type == typeof(string[]))
		{
			return e.Elements("s").Select(s => s.Value).ToArray();
		}
		if (type.IsEnum)
		{
			return Enum.Parse(type, e.Value);
		}
		var value = (IXmlValue)Activator.CreateInstance(type, true);
		value.Read(e);
		return value;
	}

	internal static XElement Write(XElement e, object value)
	{
		if (value is IXmlValue xml)
		{
			xml.Write(e);
		}
		else if (value is DateTime time)
		{
			time = time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
			e.Value = XmlConvert.ToString(time, XmlDateTimeSerializationMode.Utc);
		}
		else if (value is bool flag)
		{
			e.Value = XmlConvert.ToString(flag);
		}
		else if (value is byte[] bytes)
		{
			e.Value = Convert.ToBase64String(bytes);
		}
		else if (value is string[] strings)
		{
			e.Add(strings.Select(s => new XElement("s", s)));
		}
		else
		{
			e.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
		}
		return e;
	}
}
