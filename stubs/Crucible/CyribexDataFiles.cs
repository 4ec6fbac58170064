// Stands in for the framework's editable data files (Crucible's CyribexDataFiles and
// DataFileRegistration): a product registers a file with callbacks that read it for an editor,
// validate a candidate text and apply it; Edit runs that cycle as the framework's editor would.
using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class DataFileRegistration
    {
        public string Product { get; }
        public string Title { get; }
        public string Path { get; }
        internal Func<string> Read { get; }
        internal Func<string, IReadOnlyList<string>> Validate { get; }
        internal Func<string, string, bool> Apply { get; }

        public DataFileRegistration(string product, string title, string path, Func<string> read, Func<string, IReadOnlyList<string>> validate, Func<string, string, bool> apply)
        {
            Product = product; Title = title; Path = path;
            Read = read ?? throw new ArgumentNullException(nameof(read));
            Validate = validate ?? throw new ArgumentNullException(nameof(validate));
            Apply = apply ?? throw new ArgumentNullException(nameof(apply));
        }
    }

    public static class CyribexDataFiles
    {
        private static readonly List<DataFileRegistration> files = new List<DataFileRegistration>();

        public static IReadOnlyList<DataFileRegistration> Registered => files;

        public static IDisposable Register(DataFileRegistration registration)
        {
            if (registration == null) throw new ArgumentNullException(nameof(registration));
            if (files.Exists(f => f.Product == registration.Product && f.Title == registration.Title))
                throw new InvalidOperationException("Data file already registered: " + registration.Title);
            files.Add(registration);
            return new Lease(() => files.Remove(registration));
        }

        /// <summary>The text the editor starts from.</summary>
        public static string Open(DataFileRegistration file) => file.Read();

        /// <summary>
        /// Validates candidate and applies it over the text the editor started from; the errors say
        /// why a candidate was refused.
        /// </summary>
        public static bool Edit(DataFileRegistration file, string candidate, out IReadOnlyList<string> errors)
        {
            string expected = file.Read();
            errors = file.Validate(candidate) ?? Array.Empty<string>();
            if (errors.Count != 0) return false;
            if (file.Apply(expected, candidate)) return true;
            errors = new[] { file.Title + " was not applied." };
            return false;
        }
    }
}
