/*
 * Console trace listener that colors each event by its type. Both TraceEvent overloads end in the
 * format overload, which saves the console foreground color, switches to the mapped color, writes
 * through the base listener and restores the saved color.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System;

namespace AirMediaServer.Diagnostics
{
    public class ColorConsoleTraceListener : ConsoleTraceListener
    {
        /// <summary>
        /// Color for each event type; filled once in the constructor.
        /// </summary>
        private Dictionary<TraceEventType, ConsoleColor> eventColor = 
            new Dictionary<TraceEventType, ConsoleColor>();

        public ColorConsoleTraceListener()
        {
            eventColor.Add(TraceEventType.Verbose, ConsoleColor.DarkGray);
            eventColor.Add(TraceEventType.Information, ConsoleColor.Gray);
            eventColor.Add(TraceEventType.Warning, ConsoleColor.Yellow);
            eventColor.Add(TraceEventType.Error, ConsoleColor.DarkRed);
            eventColor.Add(TraceEventType.Critical, ConsoleColor.Red);
            eventColor.Add(TraceEventType.Start, ConsoleColor.DarkCyan);
            eventColor.Add(TraceEventType.Stop, ConsoleColor.DarkCyan);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            // The message goes in as the argument to "{0}", so braces inside it are printed rather
            // than read as format items.
            TraceEvent(eventCache, source, eventType, id, "{0}", message);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            ConsoleColor bkp_color = Console.ForegroundColor;

            Console.ForegroundColor = this.getEventColor(eventType, bkp_color);

            base.TraceEvent(eventCache, source, eventType, id, format, args);

            Console.ForegroundColor = bkp_color;
        }

        /// <summary>
        /// Types absent from the map, such as Suspend, Resume or Transfer, keep the color that was
        /// active.
        /// </summary>
        private ConsoleColor getEventColor(TraceEventType eventType, ConsoleColor defaultColor)
        {
            if (!this.eventColor.ContainsKey(eventType))
            {
                return defaultColor;
            }
            else
            {
                return this.eventColor[eventType];
            }
        }
    }
}
