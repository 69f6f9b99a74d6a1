using System;

namespace GARVATRO.Device
{
	/// <summary>
	/// Der Struct StatusST enthält die vom Gerät auf das ST-Kommando übertragenen Trainingswerte.
	/// </summary>
	public struct StatusST
	{
		/// <summary>
		/// Der aktuelle Herzfrequenzwert.
		/// </summary>
		public int Pulse;

		/// <summary>
		/// Der aktuelle Wert der RPM (Revolutions per Minute).
		/// </summary>
		public int RPM;

		/// <summary>
		/// Die aktuelle Bewegungsgeschwindigkeit in km/h (vom Gerät in 0,1 km/h übertragen).
		/// </summary>
		public double CurrentSpeed;

		/// <summary>
		/// Die aktuell zurückgelegte Strecke in km (vom Gerät in 0,1 km übertragen).
		/// </summary>
		public double Distance;

		/// <summary>
		/// Der Soll-Leistungswert in Watt.
		/// </summary>
		public int Power;

		/// <summary>
		/// Die aktuell verbrauchte Energie in kJouls.
		/// </summary>
		public int Energy;

		/// <summary>
		/// Die vergangene Trainingszeit in Sekunden (vom Gerät als mm:ss übertragen).
		/// </summary>
		public int Time;

		/// <summary>
		/// Der aktuell gemessene Leistungswert in Watt.
		/// </summary>
		public int CurrentPower;

		/// <summary>
		/// Liefert den Hash des Objekts.
		/// </summary>
		public override int GetHashCode()
		{
			int hash = this.Time ^ this.RPM ^ this.Pulse;
			return hash;
		}

		/// <summary>
		///  Überprüft ob eine Objekt einem zweiten gleich ist.
		///  Ist das außenstehende Argument NULL muss der Rückgabewert auf FALSE gesetzt werden.
		/// </summary>
		public override bool Equals(Object o)
		{
			if (o != null && o.GetType() == typeof(StatusST))
			{
				return this == ((StatusST)o);
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Vergleicht Objekte auf Gleichheit.
		/// </summary>
		public static bool operator ==(StatusST st1, StatusST st2)
		{
			return st1.Pulse == st2.Pulse && st1.RPM == st2.RPM && st1.CurrentSpeed == st2.CurrentSpeed && st1.Distance == st2.Distance
				&& st1.Power == st2.Power && st1.Energy == st2.Energy && st1.Time == st2.Time && st1.CurrentPower == st2.CurrentPower;
		}

		/// <summary>
		/// Vergleicht Objekte auf Ungleichheit.
		/// </summary>
		public static bool operator !=(StatusST st1, StatusST st2)
		{
			return !(st1 == st2);
		}
	};
}
