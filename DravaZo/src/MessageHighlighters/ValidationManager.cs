/*
 * Holds one process-wide set of message highlighters and uses it both to mark messages valid or
 * invalid and to list which fields each highlighter matched. Highlighter sets are stored as
 * binary-serialized .dat files under the application data folder. The name of the active set is
 * kept in the workflow settings. Setting CurrentHighlightersCollection writes that name, saves the
 * settings and rebuilds the MessageHighlighters collection that validation and saving read.
 * Loading falls back in stages: a missing file makes the code scan all sets and take the first
 * one, and only when none exist does it build and save a default set of invalid-date checks;
 * LoadAllHighlighterSets must run before ImportHighlighters or DeleteHighlighterSet, because only
 * it fills HighlighterSets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;

using DravaZo.Functions;

namespace DravaZo.MessageHighlighters
{
	/// <summary>
	/// Singleton reached through Instance. The private constructor leaves every property empty, so
	/// the getter loads the active set on first use, and the class raises PropertyChanged for
	/// MessageHighlighters whenever the active set changes.
	/// </summary>
	public sealed class ValidationManager : INotifyPropertyChanged
	{
		/// <summary>
		/// Volatile so that the unlocked first check in Instance reads the reference written inside
		/// the lock by another thread.
		/// </summary>
		private static volatile ValidationManager instance;
		/// <summary>
		/// Lock object that guards only the creation of instance in the Instance getter.
		/// </summary>
		private static object syncRoot = new object();
		/// <summary>
		/// Backing field for CurrentHighlightersCollection. Only that setter writes it, so every
		/// non-null assignment also updates the settings and MessageHighlighters.
		/// </summary>
		private HighlightersCollection currentHighlightersCollection;

		/// <summary>
		/// Ends with a directory separator because the file paths below are built by plain string
		/// concatenation, as highlightersDir + name + ".dat"; without it the set name would be
		/// joined straight onto the folder name.
		/// </summary>
		private string highlightersDir = Path.Combine(DravaZo.Functions.EnvironmentFunctions.Instance.ApplicationDataPath, @"DravaZo\Highlighters\");

		private ValidationManager()
		{
		}

		/// <summary>
		/// Creates the singleton under a double-checked lock. Then, still inside the outer null
		/// check, it gives the singleton an empty MessageHighlighters collection and loads the set
		/// named in the settings. LoadHighlighters can reach LoadAllHighlighterSets and
		/// CreateDefaultHighlightersSet, which call Instance again; by then instance is no longer
		/// null, so those calls return it without starting another load.
		/// </summary>
		public static ValidationManager Instance
		{
			get
			{
				if (instance == null)
				{
					lock (syncRoot)
					{
						if (instance == null)
						{
							instance = new ValidationManager();
						}
					}

					//message highlighters
					instance.MessageHighlighters = new ObservableCollection<MessageHighlighter>();
					instance.LoadHighlighters();
				}
				return instance;
			}
		}

		/// <summary>
		/// The highlighters that validation runs over. It is replaced with a new collection
		/// whenever a set becomes current, so code holding an older reference keeps the old list
		/// and must listen for PropertyChanged. Edits made here reach the set only when
		/// SaveHighlighters copies them back.
		/// </summary>
		public ObservableCollection<MessageHighlighter> MessageHighlighters { get; set; }

		/// <summary>
		/// Stores the result of IsMessageValid on the message and returns it, so callers that read
		/// message.IsValid later see the same value.
		/// </summary>
		public bool ValidateMessage(IDocumentManagerMessage message)
		{
			message.IsValid = IsMessageValid(message);

			return message.IsValid;
		}

		/// <summary>
		/// Looks only at highlighters with InvalidatesMessage set and fetches a single part per
		/// highlighter path. It returns false at the first filter that matches, so repeated
		/// occurrences beyond that one part are not examined here, unlike in GetValidationResults.
		/// With no highlighters, or none that invalidate, the message counts as valid.
		/// </summary>
		public bool IsMessageValid(IDocumentManagerMessage message)
		{
			foreach (DravaZo.MessageHighlighters.MessageHighlighter mh in Instance.MessageHighlighters)
			{
				if (mh.InvalidatesMessage)
				{
					// The part can be null for an absent field; it is passed to Compare unchanged,
					// so the filter decides what a missing part means.
					BasePart bp = message.GetPart(mh.Path);
					if (mh.MessageFilter.Compare(bp))
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Runs every highlighter, not only the invalidating ones, and collects one result per part
		/// its filter matches; a part that does not match adds nothing. Validity is set as a side
		/// effect: message.IsValid ends false if any matched highlighter has InvalidatesMessage,
		/// otherwise true, which includes an empty highlighter list.
		/// </summary>
		public List<ValidationResult> GetValidationResults(Message message)
		{
			// Starts true and can only turn false, so one invalidating match anywhere decides the
			// outcome whatever the highlighter order.
			bool isValid = true;
			List<ValidationResult> returnValue = new List<ValidationResult>();

			foreach (MessageHighlighter mh in Instance.MessageHighlighters)
			{
				List<BasePart> partsToFilter = null;
				// Filters that include repeat fields check every occurrence found under the path.
				// Otherwise only the single part from GetPart is checked, and that part may be
				// null.
				if (mh.MessageFilter.IncludesRepeatFields)
				{
					partsToFilter = message.GetParts(mh.Path);
				}
				else
				{
					// A one-element list, possibly holding null, so the loop below treats both
					// cases the same way.
					partsToFilter = new List<BasePart>();
					BasePart bp = message.GetPart(mh.Path);
					partsToFilter.Add(bp);
				}

				foreach (BasePart bp in partsToFilter)
				{
					ValidationResult vr = new ValidationResult();
					vr.MessageHighlighter = mh;
					vr.Part = bp;
					// A null part leaves FieldName unset, but the result still goes through
					// Compare and can still be added.
					if (bp != null)
					{
						vr.FieldName = bp.Description;
					}
					// Compare receives the part even when it is null. For a matched missing field,
					// the filter's own path is reported, since there is no part to ask for one.
					if (mh.MessageFilter.Compare(bp))
					{
						if (bp == null)
						{
							vr.Path = mh.MessageFilter.Path;
						}
						else
						{
							vr.Path = bp.GetPath();
						}
						// Only matching parts are added, so Result is true on every entry this
						// method returns.
						vr.Result = true;
						if (mh.InvalidatesMessage)
						{
							isValid = false;
						}
						returnValue.Add(vr);
					}
				}
			}

			// Written once after all highlighters have run, overwriting whatever IsValid held
			// before.
			message.IsValid = isValid;
			return returnValue;
		}

		/// <summary>
		/// Sorted by Description when built; null until LoadAllHighlighterSets runs.
		/// </summary>
		public ObservableCollection<HighlightersCollection> HighlighterSets { get; set; }

		/// <summary>
		/// Reads every .dat file in the highlighters folder, stores the sets sorted by Description
		/// in HighlighterSets, and returns a copy of that list. If the set named in the settings is
		/// not among them, the first set loaded becomes current and its name is saved. With no
		/// files, nothing becomes current and the result is empty.
		/// </summary>
		public List<HighlightersCollection> LoadAllHighlighterSets()
		{
			CreateAppdataDirectory();

			//load the sets and decide which one is active
			bool foundActiveSet = false;
			var returnValue = new List<HighlightersCollection>();
			// Each set is deserialized in full here, and no exception is caught, so a file holding
			// a type the binder rejects stops the whole scan.
			foreach (var curFile in Directory.GetFiles(highlightersDir, "*.dat"))
			{
				FileInfo fi = new FileInfo(curFile);
				// Strips the extension to recover the set name: "Work.dat" keeps 8 - 4 = 4
				// characters, giving "Work". LoadHighlighters turns the name back into the same
				// path, so the file exists and the missing-file fallback in
				// LoadHighlighterCollection is not taken.
				HighlightersCollection curHighlighterSet = LoadHighlighters(fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length));

				if (curHighlighterSet != null)
				{
					// Sorts by the path text followed by "True" or "False" from the red check, so
					// for the same path "PID-7False" comes before "PID-7True" and red highlighters
					// follow the others. Because the two parts are joined into one string, the
					// order is plain text order over the combined value.
					curHighlighterSet.Highlighters = curHighlighterSet.Highlighters.OrderBy(o => o.Path.ToString() + o.ColorName.StartsWith("Red", StringComparison.Ordinal)).ToList();

					returnValue.Add(curHighlighterSet);
					// Only a name match counts here; the matched set is not assigned to
					// CurrentHighlightersCollection.
					if (curHighlighterSet.Name == DravaZo.Workflow.Properties.Settings.Default.CurrentMessageHighlighters)
					{
						foundActiveSet = true;
					}
				}
			}

			instance.HighlighterSets = new ObservableCollection<HighlightersCollection>(returnValue.OrderBy(o => o.Description));

			//make sure there even is an active set
			if (!foundActiveSet && returnValue.Count > 0)
			{
				// returnValue[0] is the first file in enumeration order, not the first by
				// Description in HighlighterSets. Assigning it through the setter also rebuilds
				// MessageHighlighters and raises PropertyChanged.
				instance.CurrentHighlightersCollection = returnValue[0];
				Workflow.Properties.Settings.Default.CurrentMessageHighlighters = instance.CurrentHighlightersCollection.Name;
				Workflow.Properties.Settings.Default.Save();
			}

			// Returns a new list, so callers that add to it do not change HighlighterSets.
			return instance.HighlighterSets.ToList();
		}

		/// <summary>
		/// Loads the set named in the settings and makes it current. When that file is missing, the
		/// returned set comes from the fallback and can carry a different name; the setter then
		/// records that name in the settings.
		/// </summary>
		public HighlightersCollection LoadHighlighters()
		{
			HighlightersCollection returnValue = LoadHighlighters(Workflow.Properties.Settings.Default.CurrentMessageHighlighters);
			Workflow.Properties.Settings.Default.CurrentMessageHighlighters = returnValue.Name;
			CurrentHighlightersCollection = returnValue;
			return returnValue;
		}

		/// <summary>
		/// Loads a set from any file path, adds it to HighlighterSets, makes it current, and saves
		/// it under its own name in the highlighters folder, so later scans find the imported set.
		/// </summary>
		public HighlightersCollection ImportHighlighters(string filePath)
		{
			HighlightersCollection returnValue = LoadHighlighterCollection(filePath);
			// The setter writes the set's name to the settings before SaveHighlighters runs. This
			// means the saved file is named after the imported set and MessageHighlighters already
			// holds its highlighters.
			Instance.CurrentHighlightersCollection = returnValue;
			Instance.HighlighterSets.Add(returnValue);
			Instance.CurrentHighlightersCollection = returnValue;
			Instance.SaveHighlighters();
			instance.MessageHighlighters = new ObservableCollection<MessageHighlighter>(returnValue.Highlighters);
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs("MessageHighlighters"));
			}
			Workflow.Properties.Settings.Default.CurrentMessageHighlighters = returnValue.Name;
			CurrentHighlightersCollection = returnValue;
			return returnValue;
		}

		/// <summary>
		/// Makes sure the folder exists and maps a set name to its file path. A name with no
		/// matching file leads to the fallback in LoadHighlighterCollection.
		/// </summary>
		private HighlightersCollection LoadHighlighters(string name)
		{
			CreateAppdataDirectory();
			return LoadHighlighterCollection(highlightersDir + name + ".dat");
		}

		/// <summary>
		/// Deserializes one set from a file. When the file is missing, it rescans the folder and
		/// returns the first set by Description or, if the folder holds no sets, creates and saves
		/// the default set. Either way the caller can receive a set whose name differs from the one
		/// it asked for.
		/// </summary>
		private static HighlightersCollection LoadHighlighterCollection(string filePath)
		{
			Stream openStream = null;
			if (!File.Exists(filePath))
			{
				// Rescans all files, which can change the current set if the settings name matches
				// none of them.
				Instance.LoadAllHighlighterSets();
				if (Instance.HighlighterSets.Count > 0)
				{
					return instance.HighlighterSets[0];
				}
				else
				{
					return instance.CreateDefaultHighlightersSet();
				}
			}
			else
			{
				openStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
			}

			// The binder limits which types the formatter may build. A type outside its list makes
			// Deserialize throw a SerializationException, and that exception is not caught in this
			// method.
			BinaryFormatter bFormatter = new BinaryFormatter();
			bFormatter.Binder = new HighlighterSetBinder();
			// The cast expects the file's root object to be a HighlightersCollection; any other
			// root type that the binder admits fails here with an InvalidCastException.
			HighlightersCollection highlighterSet = (HighlightersCollection)bFormatter.Deserialize(openStream);
			openStream.Close();
			return highlighterSet;
		}

		/// <summary>
		/// Writes the current set to the file named in the settings, taking its highlighters from
		/// MessageHighlighters so that edits made in that collection are kept. With no current set,
		/// the default set is created first. That call sets the current set itself and calls back
		/// into this method, so the outer call then writes the same file a second time.
		/// </summary>
		public void SaveHighlighters()
		{
			if (instance.CurrentHighlightersCollection == null)
			{
				CurrentHighlightersCollection = instance.CreateDefaultHighlightersSet();
			}

			// Copies each filter's path back onto its highlighter, so the Path that GetPart and
			// GetParts use agrees with the filter's path after editing.
			foreach (MessageHighlighter mh in MessageHighlighters)
			{
				mh.Path = mh.MessageFilter.PathSplitter;
			}

			// Keeps the in-memory set in step with what is about to be written.
			instance.CurrentHighlightersCollection.Highlighters = MessageHighlighters.ToList();

			BinaryFormatter bFormatter = new BinaryFormatter();

			CreateAppdataDirectory();
			// FileMode.Create replaces any existing file of that name, and FileShare.None stops
			// others from opening it during the write. The file name comes from the settings,
			// which the CurrentHighlightersCollection setter keeps equal to the current set's
			// name.
			using (Stream stream = File.Open(highlightersDir + Workflow.Properties.Settings.Default.CurrentMessageHighlighters + ".dat", FileMode.Create, FileAccess.Write, FileShare.None))
			{
				// Only Name, Description and Highlighters are copied from the current set into the
				// object that is written.
				bFormatter.Serialize(stream, new HighlightersCollection {
					Name = Workflow.Properties.Settings.Default.CurrentMessageHighlighters,
					Description = instance.CurrentHighlightersCollection.Description,
					Highlighters = instance.MessageHighlighters.ToList()
				});
				stream.Close();
			}
		}

		/// <summary>
		/// Builds the fallback set. Every highlighter checks one field path with a
		/// DateMessageFilter using the InvalidDate comparer, is coloured "Red (Invalid)" and
		/// invalidates the message. The highlighter's Path and the filter's Path come from the same
		/// PathSplitter, so they agree. The set is made current and saved before it is returned.
		/// </summary>
		private HighlightersCollection CreateDefaultHighlightersSet()
		{
			PathSplitter ps;
			var hc = new HighlightersCollection();

			// ps is reassigned with a new PathSplitter for each field, so every highlighter below
			// keeps its own instance rather than sharing one.
			ps = new PathSplitter("PID-7"); //date of birth

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("MSH-7"); //message date time

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("PID-29");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("PID-33"); //last updated date/time

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("PD1-17");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("NK1-8"); //start date

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("NK1-9"); //end date

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("NK1-16");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("PV1-25");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("PV1-30");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("PV1-35");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("PV1-44"); //PV1-44 Admit Date/Time

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("PV1-45"); //PV1-45 Discharge Date/Time

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("OBX-12");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("OBX-14"); //date and time fo the observation

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("OBX-19"); // date/time of the analysis

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("AL1-6");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("DG1-5");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("DG1-19");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("IN1-12");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("IN1-13");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("IN1-18");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("IN1-24");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("IN1-26");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("IN1-29");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("ROL-5");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("ROL-6");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("EVN-2");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("EVN-3");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("EVN-6");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("OBR-6");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("OBR-7");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("OBR-8");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("OBR-14");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("OBR-22");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("OBR-36");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("TXA-4");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("TXA-6");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("TXA-7");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("TXA-8");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("AIS-4");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("AIG-8");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("AIL-6");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("AIP-6");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("TQ1-7");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("TQ1-8");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("PV2-9");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("PV2-14");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("PV2-17");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			ps = new PathSplitter("PV2-26");

			hc.Highlighters.Add(new MessageHighlighter() { Path = ps, ColorName = "Red (Invalid)", InvalidatesMessage = true, MessageFilter = new DravaZo.MessageFilters.DateMessageFilter() { Path = ps.ToString(), Comparer = DravaZo.MessageFilters.DateMessageFilterComparers.InvalidDate, FromType = DravaZo.Functions.MessageTypes.HL7V2 } });
			hc.Description = "Test for invalid dates";
			// A fresh GUID in the name gives each default set its own file, so creating the
			// default again adds a file instead of replacing an earlier one.
			hc.Name = "DefaultMessageHighlighters" + Guid.NewGuid().ToString();
			// Assigning through the setter saves the name to the settings and fills
			// MessageHighlighters; SaveHighlighters needs both to write these highlighters to the
			// right file.
			instance.CurrentHighlightersCollection = hc;
			instance.SaveHighlighters();

			return hc;
		}

		/// <summary>
		/// Setting a non-null set records its name in the settings, saves the settings, rebuilds
		/// MessageHighlighters from the set and raises PropertyChanged for MessageHighlighters.
		/// Setting null only clears the field, so MessageHighlighters and the saved name keep their
		/// previous values.
		/// </summary>
		public HighlightersCollection CurrentHighlightersCollection
		{
			get
			{
				return currentHighlightersCollection;
			}
			set
			{
				currentHighlightersCollection = value;
				if (value != null)
				{
					Workflow.Properties.Settings.Default.CurrentMessageHighlighters = value.Name;
					Workflow.Properties.Settings.Default.Save();
					// A new collection built from the set's list. Adding to it or removing from it
					// changes the set's list only when SaveHighlighters copies it back.
					instance.MessageHighlighters = new ObservableCollection<MessageHighlighter>(value.Highlighters);

					if (PropertyChanged != null)
					{
						PropertyChanged(this, new PropertyChangedEventArgs("MessageHighlighters"));
					}
				}
			}
		}

		/// <summary>
		/// Creates the highlighters folder under the application data path when it is absent. It is
		/// called before every folder scan, read or write, so a first run or a deleted folder does
		/// not make the file calls fail. Because it is static, it builds the path itself instead of
		/// using the instance field.
		/// </summary>
		public static void CreateAppdataDirectory()
		{
			string highlightersDir = Path.Combine(EnvironmentFunctions.Instance.ApplicationDataPath, @"DravaZo\Highlighters");
			if (!Directory.Exists(highlightersDir))
			{
				Directory.CreateDirectory(highlightersDir);
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Saves first so the copied file holds the highlighters as currently edited. File.Copy
		/// without the overwrite flag throws if filename already exists.
		/// </summary>
		public void CopyCurrentHighlightersToFilePath(string filename)
		{
			SaveHighlighters();
			File.Copy(highlightersDir + Workflow.Properties.Settings.Default.CurrentMessageHighlighters + ".dat", filename);
		}

		/// <summary>
		/// Deletes the set's file, removes its list entry, then makes the first remaining set
		/// current. When no set remains, the current set stays null and MessageHighlighters keeps
		/// the deleted set's highlighters, since the setter ignores null; the next SaveHighlighters
		/// call then builds the default set.
		/// </summary>
		public void DeleteHighlighterSet(HighlightersCollection curItem)
		{
			File.Delete(highlightersDir + curItem.Name + ".dat");
			instance.CurrentHighlightersCollection = null;
			Instance.HighlighterSets.Remove(curItem);
			if (instance.HighlighterSets.Count > 0)
			{
				instance.CurrentHighlightersCollection = instance.HighlighterSets[0];
			}
		}

		/// <summary>
		/// Admits only the types that a saved highlighter set holds, so that a file from elsewhere
		/// cannot make the formatter build any other object. Versions in the names are not compared.
		/// </summary>
		private sealed class HighlighterSetBinder : SerializationBinder
		{
			/// <summary>
			/// Every type that may appear in a saved set's object graph. This includes the enums,
			/// the generic collections the sets use, the comparer type a serialized
			/// Dictionary&lt;string, string&gt; carries, and the event handler type. Adding a
			/// serialized field of a new type to any of these classes means adding that type here,
			/// or loading such a file will throw.
			/// </summary>
			private static readonly Type[] setTypes = {
				typeof(HighlightersCollection), typeof(List<MessageHighlighter>), typeof(MessageHighlighter), typeof(MessageHighlighter[]), typeof(PathSplitter), typeof(PathTypes),
				typeof(DravaZo.MessageFilters.MessageFilter), typeof(DravaZo.MessageFilters.StringMessageFilter), typeof(DravaZo.MessageFilters.DateMessageFilter),
				typeof(DravaZo.MessageFilters.ValidMessageFilter), typeof(DravaZo.MessageFilters.FilterGroup), typeof(DravaZo.MessageFilters.Conjunctions),
				typeof(DravaZo.MessageFilters.StringMessageFilterComparers), typeof(DravaZo.MessageFilters.DateMessageFilterComparers),
				typeof(DravaZo.MessageFilters.ValidMessageFilterComparers), typeof(MessageTypes), typeof(DravaZo.Functions.Settings.MessageSourceDirection),
				typeof(Guid), typeof(Dictionary<string, string>), typeof(KeyValuePair<string, string>), typeof(KeyValuePair<string, string>[]),
				typeof(IEqualityComparer<string>), EqualityComparer<string>.Default.GetType(), typeof(PropertyChangedEventHandler)
			};

			/// <summary>
			/// Accepts a name only when it matches a listed type once version, culture and key
			/// details are removed, and the assembly's simple name matches as well. The first match
			/// wins; anything else throws, which aborts the whole Deserialize call.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName)
			{
				foreach (var setType in setTypes)
				{
					if (WithoutVersions(setType.FullName) == WithoutVersions(typeName) && setType.Assembly.GetName().Name == new AssemblyName(assemblyName).Name)
					{
						return setType;
					}
				}
				throw new SerializationException("A highlighter set does not hold the type " + typeName + ".");
			}

			/// <summary>
			/// Removes each ", Version=…", ", Culture=…" and ", PublicKeyToken=…" part up to the
			/// next comma or closing bracket. This lets the assembly-qualified names inside generic
			/// type arguments compare by type and assembly name alone; for example "List`1[[X, A,
			/// Version=…, Culture=…]]" becomes "List`1[[X, A]]".
			/// </summary>
			private static string WithoutVersions(string typeName)
			{
				return Regex.Replace(typeName, @",\s*(Version|Culture|PublicKeyToken)=[^,\]]*", "");
			}
		}
	}
}
