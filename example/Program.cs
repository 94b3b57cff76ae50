/*
 * Exercises the database class once from end to end. A first instance adds a teacher, finds the
 * teacher's id by name, adds a type and a 45-minute job, puts the teacher on it and commits with
 * Dispose(true). A second instance then reads back the week's appointments and the free teachers.
 */
using System;
using System.Data;
using System.Drawing;
using Elfoglaltsag;

namespace Example
{
    // The caller's part: a teacher, a job type and a job this week with the teacher on it, committed;
    // then the teacher's appointments that week and the teachers free at the job's time.
    class Program
    {
        static void Main()
        {
            string name = "Kiss Ödön";
            // Goes back to Monday of the current week at 08:00. Sunday is 0 in DayOfWeek, so on a
            // Wednesday (3) the code goes (3+6)%7 = 2 days back, and on a Sunday it goes 6 days
            // back.
            DateTime start = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7)).AddHours(8);
            database db = new database();
            Console.WriteLine("existTeacher: " + db.existTeacher(name));
            Console.WriteLine("newTeacher: " + db.newTeacher(name, "jelszo", 0));
            // Stays 0 if no teacher row has that name.
            int teacher = 0;
            foreach (DataRow row in db.GetTeachers().Tables[0].Rows)
            {
                if ((string)row["Nev"] == name)
                {
                    teacher = (int)row["Azonosito"];
                }
            }
            int type = db.AddType("Óra", Color.Orange);
            Console.WriteLine("AddType: " + type);
            int job = db.AddJob(1, type, 1, "Dolgozat", start, start.AddMinutes(45));
            Console.WriteLine("AddJob: " + job);
            Console.WriteLine("JoinJob: " + db.JoinJob(job, teacher));
            db.Dispose(true);

            db = new database();
            foreach (Calendar.Appointment app in db.GetAppointments(start.Date, start.Date.AddDays(7), teacher))
            {
                // Titles hold several lines, so they are shown joined on one line.
                Console.WriteLine("GetAppointments: {0} | {1} | {2} - {3}", app.Title.Replace("\n", " / "), app.BorderColor.Name, app.StartDate, app.EndDate);
            }
            foreach (DataRow row in db.FreeTeachers(start, start.AddMinutes(45)).Tables[0].Rows)
            {
                Console.WriteLine("FreeTeachers: {0} {1}", row["Azonosito"], row["Nev"]);
            }
            db.Dispose(true);
        }
    }
}
