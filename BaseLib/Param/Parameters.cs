/*
 * Holds parameters as an ordered list of groups, each with a heading, an initially-collapsed flag
 * and its own list. ParameterPanel reads the groups directly to decide between plain rows and one
 * expander per group. Lookups walk every group in order and the typed getters cast that result.
 * Clone and UpdateControlsFromValue visit every parameter of every group.
 */
using System;
using System.Collections.Generic;

namespace BaseLib.Param
{
    /// <summary>
    /// An ordered collection of parameters in named groups. Lookups by name search all groups
    /// of this level (not the sub-parameters) and return null if the name is not found.
    /// </summary>
    [Serializable]
    public class Parameters : ICloneable
    {
        [Serializable]
        internal class Group
        {
            /// <summary>
            /// Null for the group made by the constructors that take no group name.
            /// </summary>
            internal string name;
            internal bool collapsedDefault;
            internal List<Parameter> parameters;
        }

        /// <summary>
        /// Starts empty; only AddParameterGroup adds to it.
        /// </summary>
        internal readonly List<Group> groups = new List<Group>();

        /// <summary>
        /// Makes a set with no groups.
        /// </summary>
        public Parameters()
        {
        }

        public Parameters(params Parameter[] parameters)
            : this((IList<Parameter>) parameters)
        {
        }

        public Parameters(IList<Parameter> parameters)
            : this(parameters, null)
        {
        }

        public Parameters(IList<Parameter> parameters, string groupName)
        {
            // Each constructor that takes parameters ends here and makes exactly one group, named
            // by groupName or null and not collapsed.
            AddParameterGroup(parameters, groupName, false);
        }

        public void AddParameterGroup(IList<Parameter> parameters, string name, bool collapsedDefault)
        {
            // The list is copied, so later changes to the caller's list do not reach this group,
            // but the parameter objects are shared.
            groups.Add(new Group { name = name, collapsedDefault = collapsedDefault, parameters = new List<Parameter>(parameters) });
        }

        public string[] GetAllGroupHeadings()
        {
            // One entry per group in order; a group without a name gives null.
            var result = new string[groups.Count];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = groups[i].name;
            }
            return result;
        }

        /// <summary>
        /// The parameters of group <paramref name="index"/> (the same instances) as a set of their own.
        /// </summary>
        public Parameters GetSubGroupAt(int index)
        {
            // Editing a parameter of the returned set changes this set too, since only the list is
            // new.
            Group g = groups[index];
            var p = new Parameters();
            p.AddParameterGroup(g.parameters, g.name, g.collapsedDefault);
            return p;
        }

        public Parameter GetParam(string name)
        {
            // Groups and their parameters are searched in order, and the first exact,
            // case-sensitive name match wins, so a repeated name hides later ones.
            foreach (Group g in groups)
            {
                foreach (Parameter p in g.parameters)
                {
                    if (p.Name == name)
                    {
                        return p;
                    }
                }
            }
            return null;
        }

        /// <summary>The parameter of that name, null when there is none.</summary>
        public Parameter FindParameter(string name) { return GetParam(name); }

        /// <summary>
        /// Each typed getter returns null both for an unknown name and for a parameter of another
        /// type.
        /// </summary>
        public BoolParam GetBoolParam(string name) { return GetParam(name) as BoolParam; }
        public IntParam GetIntParam(string name) { return GetParam(name) as IntParam; }
        public DoubleParam GetDoubleParam(string name) { return GetParam(name) as DoubleParam; }
        public StringParam GetStringParam(string name) { return GetParam(name) as StringParam; }
        public SingleChoiceParam GetSingleChoiceParam(string name) { return GetParam(name) as SingleChoiceParam; }
        public MultiChoiceParam GetMultiChoiceParam(string name) { return GetParam(name) as MultiChoiceParam; }
        public SingleChoiceWithSubParams GetSingleChoiceWithSubParams(string name) { return GetParam(name) as SingleChoiceWithSubParams; }
        public BoolWithSubParams GetBoolWithSubParams(string name) { return GetParam(name) as BoolWithSubParams; }
        public FileParam GetFileParam(string name) { return GetParam(name) as FileParam; }
        public MultiFileParam GetMultiFileParam(string name) { return GetParam(name) as MultiFileParam; }
        public FolderParam GetFolderParam(string name) { return GetParam(name) as FolderParam; }
        public MultiStringParam GetMultiStringParam(string name) { return GetParam(name) as MultiStringParam; }

        public void UpdateControlsFromValue()
        {
            foreach (Group g in groups)
            {
                foreach (Parameter p in g.parameters)
                {
                    // For ValueParam parameters, one without an editor control is skipped.
                    p.UpdateControlFromValue();
                }
            }
        }

        /// <summary>
        /// A deep copy: every parameter is cloned.
        /// </summary>
        public object Clone()
        {
            var result = new Parameters();
            foreach (Group g in groups)
            {
                var ps = new List<Parameter>();
                foreach (Parameter p in g.parameters)
                {
                    // Each parameter is copied by its own Clone, so the copy holds new parameter
                    // objects in groups with the same names and collapsed flags.
                    ps.Add((Parameter) p.Clone());
                }
                result.AddParameterGroup(ps, g.name, g.collapsedDefault);
            }
            return result;
        }
    }
}
