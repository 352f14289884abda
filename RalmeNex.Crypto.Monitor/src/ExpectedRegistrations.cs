/*
 * Holds the registrations expected to check in, stored in a concurrent dictionary keyed by
 * lower-cased context, and saves them to or loads them from a JSON file. The constructor resolves
 * the file path and creates an empty file if it is missing, but it does not load anything. Hydrate
 * must be called to fill the set from the file, and Persist writes it back. AddRegistration
 * inserts or replaces an entry, and IsExpected looks one up, returning null when it is absent.
 * Because every key is lower-cased, contexts differing only by case share one entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RalmeNex.Crypto.Monitor
{
    public class ExpectedRegistrations
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(ExpectedRegistrations));
        /// <summary>
        /// Callers pass raw contexts; each method applies ToLower before touching this dictionary.
        /// </summary>
        private ConcurrentDictionary<string, Registration> _expectedRegistrations = new ConcurrentDictionary<string, Registration>();
        private string _expectedRegistrationsFile = string.Empty;

        public ExpectedRegistrations(string expectedRegistrationsFile)
        {
            var configPath = Utilities.ResolveRelativePath(expectedRegistrationsFile);
            if (!File.Exists(configPath))
                {
                    if (_log.IsWarnEnabled)
                        {
                            _log.WarnFormat("Supplied file [{0}] doesn't exist, going to dynamically create expected registrations.", configPath);
                    }
                    // File.Create returns an open stream, so Dispose closes it at once, leaving an
                    // empty file that later reads and writes can open.
                    File.Create(configPath).Dispose();
                }

_expectedRegistrationsFile = configPath;
        }

        public int NumberOfRegistrations
        {
            get { return _expectedRegistrations.Count; }
        }

        /// <summary>
        /// Returns a new list each call; changing it does not change the stored registrations.
        /// </summary>
        public List<Registration> Registrations
        {
            get { return _expectedRegistrations.Values.ToList(); }
        }

        public void AddRegistration(string registrationContext, RegistrationStates state)
        {
            Registration newRegistration = new Registration(registrationContext, state);

            Registration existingRegistration = null;
            if (_expectedRegistrations.TryGetValue(registrationContext.ToLower(), out existingRegistration))
            {
                // When the new registration compares equal to the stored one nothing changes;
                // otherwise control falls through and the entry is replaced.
                if (newRegistration == existingRegistration)
                {
                    if (_log.IsDebugEnabled)
                    {
                        _log.DebugFormat("New registration: [{0}] is the same as existing registration [{1}]. Ignoring add.",
                                          newRegistration.ToString(),
                                          existingRegistration.ToString());
                    }
                    return;
                }
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("New registration: [{0}] is different from existing registration [{1}]. Replacing...",
                                      newRegistration.ToString(),
                                      existingRegistration.ToString());
                }
            }
            //if we get to this point we either didn't find a matching key or there was a not a complete match but not a key match
            
             _expectedRegistrations.AddOrUpdate(registrationContext.ToLower(),
                                               newRegistration,
                                               (key, oldvalue) => newRegistration);
        }

        #region Persist & Hydrate
        public void Persist()
        {
            Persist(_expectedRegistrationsFile);
        }

        public void Persist(string file)
        {
            // A list of values is written, not the dictionary, so the file holds a JSON array in
            // the List<Registration> shape that Hydrate reads back.
            var registrations = _expectedRegistrations.Values.ToList();
            JsonSerializerSettings settings = new JsonSerializerSettings();
            // Enums are written by name, for example "Active" rather than 0.
            settings.Converters.Add(new StringEnumConverter());
            settings.Formatting = Formatting.Indented;
            
            var json = JsonConvert.SerializeObject(registrations, settings);
            // This StreamWriter constructor overwrites any existing file content.
            StreamWriter writer = new StreamWriter(file);
            writer.Write(json);
            writer.Close();
        }

        public void Hydrate()
        {
            Hydrate(_expectedRegistrationsFile);
        }

        public void Hydrate(string file)
        {
            // This throw sits outside the try, so a missing file reaches the caller, while read or
            // parse errors below are only logged.
            if (!File.Exists(file))
            {
                throw new FileNotFoundException(file);
            }
            
            try
            {
                string json = File.ReadAllText(file);
                var  registrations = JsonConvert.DeserializeObject<List<Registration>>(json);

                // Clearing comes after deserialization, so unparsable JSON leaves the current
                // entries untouched.
                _expectedRegistrations.Clear();

                // An empty file, such as the one the constructor creates, deserializes to null and
                // leaves the set empty.
                if (registrations != null)
                {
                    foreach (var reg in registrations)
                    {
                        // Two entries whose contexts differ only by case, for example "Host" and
                        // "host", map to one key; the first is kept and the second is logged as an
                        // error.
                        if (_expectedRegistrations.TryAdd(reg.Context.ToLower(), reg))
                        {
                            if (_log.IsDebugEnabled)
                            {
                                _log.DebugFormat("Adding registration to expected registations list: [{0}].",
                                                  reg.ToString());
                            }
                        }
                        else
                        {
                            if (_log.IsErrorEnabled)
                            {
                                _log.ErrorFormat("Failed to add registration to expected registations list: [{0}].",
                                                  reg.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (_log.IsErrorEnabled)
                {
                    _log.ErrorFormat("Failed to hydrate expected registrations from file: [{0}].",
                                    file, 
                                    e);
                }
            }
        }
        #endregion

        public Registration IsExpected(string context)
        {
            // An empty string is rejected with the same ArgumentNullException as null.
            if (string.IsNullOrEmpty(context))
            {
                throw new ArgumentNullException("context");
            }
            Registration existingRegistration = null;
            if (!_expectedRegistrations.TryGetValue(context.ToLower(), out existingRegistration))
            {
                if (_log.IsDebugEnabled)
                {
                    _log.DebugFormat("Couldn't find an expected registration for supplied context: [{0}]",
                                      context);                    
                }
            }
            
            // Null when no entry matches the lower-cased context.
            return existingRegistration;
        }
    }
}
