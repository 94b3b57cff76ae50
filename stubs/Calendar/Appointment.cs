// Stand-in for the Calendar DayView control's Appointment class: only the members the data layer sets.
using System;
using System.Drawing;

namespace Calendar
{
    public class Appointment
    {
        public bool Locked { get; set; }
        public int ID { get; set; }
        public string Title { get; set; }
        public Color BorderColor { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }
}
