/*
 * Plain settable container for a list of event rules of one kind, their names, a format tag and a
 * version.
 */
using System;
using DalbeLix.Core.Models;

namespace DalbeLix.Wpf.Infrastructure
{
    public sealed class EventRuleDocument
    {
        public string Format { get; set; }
        public int Version { get; set; }
        public EventRuleKind Kind { get; set; }
        public EventRule[] Rules { get; set; }
        public string[] Names { get; set; }
        public EventRuleDocument() {}
    }
}
