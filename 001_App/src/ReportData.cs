/*
 * Mutable holder for one bug report's details: each property only reads or writes its private
 * backing field, with no validation, so null strings and default dates pass through unchanged.
 */
using System;

internal sealed class ReportData
{
	private int id;

	private DateTime reportTime;

	private string product;

	private string version;

	private string os;

	private string skype;

	private string bugDescription;

	private string log;

	private string skypeSettings;

	private string wasapiDevices;

	private string emailAddress;

	private string ipAddress;

	/// <summary>
	/// The empty constructor leaves every string field null and Id at zero.
	/// </summary>
	public ReportData()
	{
	}

	public int Id
	{
		set
		{
			this.id = value;
		}
		get
		{
			return this.id;
		}
	}

	/// <summary>
	/// ReportTime stays DateTime.MinValue until set, because nothing here assigns it.
	/// </summary>
	public DateTime ReportTime
	{
		set
		{
			this.reportTime = value;
		}
		get
		{
			return this.reportTime;
		}
	}

	public string Product
	{
		set
		{
			this.product = value;
		}
		get
		{
			return this.product;
		}
	}

	public string Version
	{
		set
		{
			this.version = value;
		}
		get
		{
			return this.version;
		}
	}

	public string OS
	{
		set
		{
			this.os = value;
		}
		get
		{
			return this.os;
		}
	}

	public string Skype
	{
		set
		{
			this.skype = value;
		}
		get
		{
			return this.skype;
		}
	}

	public string BugDescription
	{
		set
		{
			this.bugDescription = value;
		}
		get
		{
			return this.bugDescription;
		}
	}

	/// <summary>
	/// Log accepts text of any length; nothing here trims, limits or copies it.
	/// </summary>
	public string Log
	{
		set
		{
			this.log = value;
		}
		get
		{
			return this.log;
		}
	}

	public string SkypeSettings
	{
		set
		{
			this.skypeSettings = value;
		}
		get
		{
			return this.skypeSettings;
		}
	}

	public string WasapiDevices
	{
		set
		{
			this.wasapiDevices = value;
		}
		get
		{
			return this.wasapiDevices;
		}
	}

	/// <summary>
	/// The lower-case email and ip properties store into emailAddress and ipAddress respectively.
	/// </summary>
	public string email
	{
		set
		{
			this.emailAddress = value;
		}
		get
		{
			return this.emailAddress;
		}
	}

	public string ip
	{
		set
		{
			this.ipAddress = value;
		}
		get
		{
			return this.ipAddress;
		}
	}
}
