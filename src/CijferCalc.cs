using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CalroVex {
	/// <summary>
	/// Een klasse die automatisch een cijfer kan berekenen gebaseerd op het aantal correcte toestandsovergangen,
	/// opgeslagen in diconaries met toestandsnamen en een boolean of de actie correct was.
	/// </summary>
	public class CijferCalc {

		/// <summary>
		/// Keyed by part name; Attempt always adds a key to both maps together, so Corrects has an
		/// entry for every name Attempt has seen.
		/// </summary>
		private Dictionary<string, int> Attempts = new Dictionary<string, int>();
		private Dictionary<string, int> Corrects = new Dictionary<string, int>();
		public bool FixedLimit = true;
		public int Connected = 2;

		/// <summary>
		/// De punten worden gelezen aan de hand  van de tag-string ("std" speelt hierbij een rol), deze zijn aan te passen naar de punten die we toekennen.
		/// </summary>
		private List<Tuple<string, double>> Punten = new List<Tuple<string, double>>();
		/// <summary>
		/// Empty means no attempt is waiting for a verdict; Correct and Incorrect both reset it, so
		/// each attempt is counted correct at most once.
		/// </summary>
		private string LastAttempt = "";

		/// <summary>
		/// De onderstaande punten worden toegekend indien niet deelgenomen wordt als studenten-netwerk.
		/// </summary>
		public CijferCalc() {
			Punten.Add(Tuple.Create("std-Opstarten", 4.0));
			Punten.Add(Tuple.Create("std-Connect", 1.0));
			Punten.Add(Tuple.Create("std-Disconnect", 1.0));
			Punten.Add(Tuple.Create("std-Berichten", 1.0));
			Punten.Add(Tuple.Create("std-BerichtNaVerandering", 0.5));
            Punten.Add(Tuple.Create("std-NetwerkPartitie", 1.0));
			
			// De onderstaande punten worden toegekend indien deelgenomen wordt als studenten-netwerk.
			Punten.Add(Tuple.Create("Opstarten", 4.0));
			Punten.Add(Tuple.Create("Connect", 1.0));
			Punten.Add(Tuple.Create("Disconnect", 1.0));
			Punten.Add(Tuple.Create("Berichten", 1.0));
			Punten.Add(Tuple.Create("BerichtNaVerandering", 0.5));
            Punten.Add(Tuple.Create("NetwerkPartitie", 1.0));
		}

		/// <summary>
		/// Bereken het cijfer van de student na het uitvoeren van de tests. Vorm naar een csv-formaat, het cijfer of de verklaring wordt teruggegeven.
		/// </summary>
		public string Cijfer() {
			var builder = new StringBuilder();
			builder.AppendLine("Onderdeel;Corrects;Attempts;Punten;Max");
			double score = 0.0;
			double max = 0;
			bool falen = false;
			foreach (var t in Punten) {
				if (!Attempts.ContainsKey(t.Item1)) {
					Attempts.Add(t.Item1, 0);
				}
				// A part with no correct attempt scores nothing, even if it was attempted.
				if (!Corrects.ContainsKey(t.Item1) || Corrects[t.Item1] == 0) {
                    builder.AppendLine(String.Format("{0};{1};{2};{3};{4}", t.Item1, 0, Attempts[t.Item1], 0, t.Item2));
				} else if (Attempts[t.Item1] <= Corrects[t.Item1] * 2) {
					score += t.Item2;
					// Startup parts lose one point while Connected is above zero; the shown counts
					// are shifted by 2 attempts and 2 minus Connected corrects.
					if(t.Item1.Contains("Opstarten") && Connected>0){
                        builder.AppendLine(String.Format("{0};{1};{2};{3};{4}", t.Item1, Corrects[t.Item1] + 2 - Connected, Attempts[t.Item1] + 2, t.Item2 - 1, t.Item2));
                        score -= 1;
					}
					else if(t.Item1.Contains("Opstarten")) {
                        builder.AppendLine(String.Format("{0};{1};{2};{3};{4}", t.Item1, Corrects[t.Item1] + 2 - Connected, Attempts[t.Item1] + 2, t.Item2, t.Item2));
					}
					else {
                        builder.AppendLine(String.Format("{0};{1};{2};{3};{4}", t.Item1, Corrects[t.Item1], Attempts[t.Item1],  t.Item2,t.Item2));
					}
					// Any failed attempt marks a locking error and adds the part's points to the
					// amount that penalty may take away.
					if (Attempts[t.Item1] != Corrects[t.Item1]) {
						falen = true;
						max += t.Item2;
					}
				} else {
					builder.AppendLine(String.Format("{0};{1};{2};{3};{4}", t.Item1, Corrects[t.Item1], Attempts[t.Item1], t.Item2 / 2, t.Item2));
					score += t.Item2 / 2;
					falen = true;
					max += t.Item2 / 2;
				}
			}
			if (falen) {
				// The locking penalty is capped at 2 and never exceeds the points at risk: with
				// only BerichtNaVerandering at 0.5 failing, 0.5 is subtracted and the row shows -0.5.
				double penalty = Math.Min(2, max);
				score -= penalty;
				builder.AppendLine(String.Format("Fout in de locking;-;-;{0};-", -penalty));
			}
			if (!FixedLimit) {
				// One bonus point when the limit is not fixed; the report totals out of 18.
				score += 1;
                builder.AppendLine(String.Format("BovenLimiet;{0};{1};{2};{3}",1,1,1,1));
			} else {
                builder.AppendLine(String.Format("BovenLimiet;{0};{1};{2};{3}",0,1,0,1));
			}
            // The score is formatted with the current culture, so the decimal separator can be a
            // comma inside this semicolon-separated row.
            builder.AppendLine(String.Format("Totaal;-;-;{0};(van 18)",score));

			return builder.ToString();
		}

		/// <summary>
		/// Registreer een poging voor het gegeven onderdeel.
		/// </summary>
		public void Attempt(string name) {
			// Attempt, then Correct or Incorrect, is the expected order; calling Correct twice
			// counts only once.
			int count = 0;
			if (!Attempts.TryGetValue(name, out count)) {
				Attempts.Add(name, 1);
				Corrects.Add(name, 0);
			} else Attempts[name] = count + 1;
			LastAttempt = name;
		}
		/// <summary>
		/// Registreer de laatste poging als correct.
		/// </summary>
		public void Correct() {
			if (LastAttempt == "") return;
			int count = 0;
			// Corrects already has the key after Attempt, so the add branch only matters if
			// LastAttempt came from elsewhere.
			if (!Corrects.TryGetValue(LastAttempt, out count)) Corrects.Add(LastAttempt, 1); else Corrects[LastAttempt] = count + 1;
			LastAttempt = "";
		}
		/// <summary>
		/// Registreer de laatste poging als incorrect.
		/// </summary>
		public void Incorrect() {
			LastAttempt = "";
		}


	}
}
