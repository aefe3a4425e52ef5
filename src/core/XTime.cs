using core.Events;

namespace core
{
	/// <summary>
	/// The program's state as the data providers report it. Its licence check, _(), stays in force:
	/// nothing in this project holds a licence, so every check is refused (a value of 0 or more), and
	/// no setting, date or start makes it pass.
	/// </summary>
	public class XTime
	{
		private static readonly XTime instance = new XTime();
		private volatile bool offline;

		public static XTime Instance
		{
			get { return instance; }
		}

		/// <summary>True after a DbFatalError, until a DbRecovery.</summary>
		public bool Offline
		{
			get { return offline; }
		}

		public void AddEvent(object evento)
		{
			if (evento is DbFatalError)
				offline = true;
			else if (evento is DbRecovery)
				offline = false;
		}

		/// <summary>The licence check of a feature: below 0 when licensed; here always refused.</summary>
		public int _(int feature)
		{
			return 0;
		}
	}
}

namespace core.Events
{
	/// <summary>The database can't be reached: the program goes offline.</summary>
	public class DbFatalError
	{
	}

	/// <summary>The database answers again: the program comes back online.</summary>
	public class DbRecovery
	{
	}
}
