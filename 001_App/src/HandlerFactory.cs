using System;
using System.Collections.Generic;

internal struct TextSlot
{
	public AudioDeviceInfo Source;

	public string Name;

	public int Index;

	public int? Limit;

	public string Header;

	public string Footer;

	public bool IsHidden;

	public string Describe()
	{
		// Builds two lines joined by a newline: the first holds Source, Name, Index and Limit, the
		// second Header, Footer and IsHidden. A null Limit formats as an empty string.
		return string.Format("Mode={0},FilePath={1},SampleRate={2},BitDepth={3}\n", new object[] { Source.ToString(), Name, Index, Limit }) + string.Format("SpeakerMap={0}, ExportFolder={1}, Preview={2}", Header, Footer, IsHidden);
	}
}
internal static class ResourceKeys
{
	public static string GetKey()
	{
		return "conversations_and_sections";
	}
}
internal sealed class HandlerFactory : IConnectionSource
{
	private readonly IValueObservable settings;

	private readonly IMapper mapper;

	private readonly IMessageSink sink;

	/// <summary>
	/// The three dependencies are stored as given and passed on to each session that GetState
	/// creates.
	/// </summary>
	public HandlerFactory(IValueObservable settings, IMapper mapper, IMessageSink sink)
	{
		this.settings = settings;
		this.mapper = mapper;
		this.sink = sink;
	}

	/// <summary>
	/// Reads the current settings value, maps it, and builds a RecordingSession that also receives
	/// the settings observable and the sink. Any exception from mapping or construction is logged
	/// with only its message, and null is returned, so callers must handle a null state.
	/// </summary>
	IConnectionState IConnectionSource.GetState()
	{
		RecordingSession result = null;
		try
		{
			result = new RecordingSession(mapper.Map(settings.GetValue()), settings, sink);
		}
		catch (Exception ex)
		{
			DiagnosticLog.LogWarning("Failed to create AutoExportProfilesRepository: {0}", new object[1] { ex.Message });
		}
		return result;
	}
}
/// <summary>
/// Plain holder: enabled starts false and both strings start null until their setters run.
/// </summary>
internal sealed class StatusInfo
{
	private bool enabled;

	private string label;

	private string title;

	public bool IsEnabled()
	{
		return enabled;
	}

	public void SetEnabled(bool value)
	{
		enabled = value;
	}

	public string GetLabel()
	{
		return label;
	}

	public void SetLabel(string value)
	{
		label = value;
	}

	public string GetTitle()
	{
		return title;
	}

	public void SetTitle(string value)
	{
		title = value;
	}
}
internal sealed class RuleSet
{
	private string relation;

	private bool matchAny;

	private int offset;

	private int priority;

	/// <summary>
	/// Starts as an empty list so the parameterless constructor never leaves Conditions null.
	/// </summary>
	private List<Condition> conditions = new List<Condition>();

	public RuleSet()
	{
	}

	public RuleSet(string relation, IEnumerable<Condition> conditions, bool matchAny = false, IEnumerable<string> tags = null, int offset = 0, int priority = 0)
	{
		Relation = relation;
		// Copies the given conditions into a new list, so later changes to the caller's collection
		// do not reach this rule set. A null argument gives an empty list.
		Conditions = new List<Condition>(conditions ?? new Condition[0]);
		MatchAny = matchAny;
		Offset = offset;
		Priority = priority;
	}

	public string Relation
	{
		get
		{
			return relation;
		}
		set
		{
			relation = value;
		}
	}

	public List<Condition> Conditions
	{
		get
		{
			return conditions;
		}
		// Unlike the constructor, the setter stores the given list itself, so the caller and this
		// rule set then share one list.
		set
		{
			conditions = value;
		}
	}

	public bool MatchAny
	{
		get
		{
			return matchAny;
		}
		set
		{
			matchAny = value;
		}
	}

	public int Offset
	{
		get
		{
			return offset;
		}
		set
		{
			offset = value;
		}
	}

	public int Priority
	{
		get
		{
			return priority;
		}
		set
		{
			priority = value;
		}
	}
}
