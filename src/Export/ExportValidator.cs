/*
 * Holds the findings of an export check. Each ValidationResult records a severity, a code, a
 * message and optional element and chapter ids, and ValidationReport gathers them in the order
 * they are added.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MiroRo.Data.Banks;
using MiroRo.Core;

namespace MiroRo.Export
{
    public class ValidationResult
    {
        public ValidationSeverity severity;
        public string code;
        public string message;
        public string elementId;
        public string chapterId;

        /// <summary>
        /// Element and chapter ids default to empty strings rather than null.
        /// </summary>
        public ValidationResult(ValidationSeverity severity, string code, string message, string elementId = "", string chapterId = "")
        {
            this.severity = severity;
            this.code = code;
            this.message = message;
            this.elementId = elementId;
            this.chapterId = chapterId;
        }
    }

    public class ValidationReport
    {
        public List<ValidationResult> results = new List<ValidationResult>();

        /// <summary>
        /// HasHardErrors, Errors and Warnings query the live list each time they are used, so
        /// results added later show up in them.
        /// </summary>
        public bool HasHardErrors => results.Any(r => r.severity == ValidationSeverity.Error);
        public IEnumerable<ValidationResult> Errors => results.Where(r => r.severity == ValidationSeverity.Error);
        public IEnumerable<ValidationResult> Warnings => results.Where(r => r.severity == ValidationSeverity.Warning);

        public void Add(ValidationResult r) => results.Add(r);
        public void Error(string code, string message, string elementId = "", string chapterId = "")
            => results.Add(new ValidationResult(ValidationSeverity.Error, code, message, elementId, chapterId));
        public void Warning(string code, string message, string elementId = "", string chapterId = "")
            => results.Add(new ValidationResult(ValidationSeverity.Warning, code, message, elementId, chapterId));
    }
}
