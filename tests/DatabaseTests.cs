/*
 * Integration tests for the database class, run against the server that the Elfoglaltsag
 * connection string names. Each test opens an instance, does its work and closes it with
 * Dispose(true) to keep the work or Dispose(false) to drop it. Tests then often open a fresh
 * instance to check what was kept. Unique, NewTeacher and NewJob make the rows, placing jobs by
 * hour offsets from day.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Xunit;

namespace Elfoglaltsag.Tests
{
    // Runs on the database that stubs/start made. Every test makes teachers, types and jobs of its own,
    // in a week of its own, so runs and tests do not see each other's rows.
    public class DatabaseTests
    {
        /// <summary>
        /// 2030-01-07 is a Monday and only whole weeks are added, so day is always a Monday at
        /// midnight, 0 to 799 weeks later. Seeding Random from a new GUID rather than the clock
        /// makes instances created together unlikely to pick the same week.
        /// </summary>
        DateTime day = new DateTime(2030, 1, 7).AddDays(7 * new Random(Guid.NewGuid().GetHashCode()).Next(800));

        // The program's users run it under the Hungarian culture, whose date separator is ". ".
        public DatabaseTests()
        {
            CultureInfo.CurrentCulture = new CultureInfo("hu-HU");
        }

        static string Unique(string name)
        {
            // Appends a space and the first eight hex digits of a new GUID, so a name is unlikely
            // to clash with rows left by earlier runs.
            return name + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        static int NewTeacher(database db, string name)
        {
            Assert.True(db.newTeacher(name, "jelszo", 0));
            // Single throws unless exactly one row has the name, so this also checks that the name
            // was not already taken.
            return db.GetTeachers().Tables[0].Rows.Cast<DataRow>().Where(r => (string)r["Nev"] == name).Select(r => (int)r["Azonosito"]).Single();
        }

        int NewJob(database db, int type, int teacher, int fromHour, int toHour, string comment = "Dolgozat")
        {
            // Hours count from midnight of day, so a negative hour, or one past 24, puts that end
            // of the job on the day before or after.
            int job = db.AddJob(1, type, 1, comment, day.AddHours(fromHour), day.AddHours(toHour));
            Assert.True(db.JoinJob(job, teacher));
            return job;
        }

        [Fact]
        public void CommitKeepsTheWorkAndRollbackLeavesNothing()
        {
            string kept = Unique("Kovács Ödön"), dropped = Unique("Nagy Éva");
            database db = new database();
            // The dropped teacher's instance ends with Dispose(false) and the kept one's with
            // Dispose(true); only the second teacher survives.
            db.newTeacher(dropped, "a", 0);
            db.Dispose(false);
            db = new database();
            db.newTeacher(kept, "a", 0);
            db.Dispose(true);
            db = new database();
            Assert.True(db.existTeacher(kept));
            Assert.False(db.existTeacher(dropped));
            db.Dispose(true);
        }

        [Fact]
        public void AppointmentsOfATeacherOrOfAllInAPeriod()
        {
            string name = Unique("Kőműves Űrsula"), typeName = Unique("Óra");
            database db = new database();
            int teacher = NewTeacher(db, name);
            int type = db.AddType(typeName, Color.Red);
            int first = NewJob(db, type, teacher, 8, 9);
            int second = db.AddJob(2, type, 2, "", day.AddHours(10), day.AddHours(11));
            db.JoinJob(second, teacher);
            // This job runs from 22:00 the day before to 09:00 and overlaps the period, yet the
            // count stays 2, so a job starting before the period is left out.
            NewJob(db, type, teacher, -2, 9);
            // The instance sees its own work before the commit.
            Assert.Equal(2, db.GetAppointments(day, day.AddDays(1), teacher).Count);
            db.Dispose(true);

            db = new database();
            var apps = db.GetAppointments(day, day.AddDays(1), teacher).OrderBy(a => a.StartDate).ToList();
            Assert.Equal(2, apps.Count);
            // The title joins, one per line, Matek and 9.A, the type name, the comment and the id
            // in parentheses; the second job's empty comment leaves its line out.
            Assert.Equal("Matek\n9.A\n" + typeName + "\nDolgozat\n(" + first + ")", apps[0].Title);
            Assert.Equal("Fizika\n10.B\n" + typeName + "\n(" + second + ")", apps[1].Title);
            Assert.Equal(Color.Red, apps[0].BorderColor);
            Assert.Equal(day.AddHours(8), apps[0].StartDate);
            Assert.Equal(day.AddHours(11), apps[1].EndDate);
            Assert.True(apps[0].Locked);
            // Teacher id -2 asks for every teacher's appointments, and each title then starts with
            // the teacher's name; -1 is refused with an exception.
            Assert.Contains(db.GetAppointments(day, day.AddDays(1), -2), a => a.Title == name + "\nMatek\n9.A\n" + typeName + "\nDolgozat\n(" + first + ")");
            Assert.Equal(2, db.GetAppointmentsDs(day, day.AddDays(1), teacher).Tables[0].Rows.Count);
            Assert.Throws<Exception>(() => db.GetAppointments(day, day.AddDays(1), -1));
            db.Dispose(true);
        }

        [Fact]
        public void TypesAreAddedFoundAndRenamed()
        {
            string name = Unique("Ügyelet"), newName = Unique("Szakkör");
            database db = new database();
            int type = db.AddType(name, Color.FromArgb(0, 128, 255));
            Assert.True(type > 0);
            Assert.True(db.jobTypeIsExists(name));
            Assert.True(db.RenameType(type, newName));
            Assert.False(db.jobTypeIsExists(name));
            Assert.True(db.jobTypeIsExists(newName));
            Assert.False(db.RenameType(-5, name));
            db.Dispose(false);
        }

        [Fact]
        public void JobsAndTeachersOnThemAreAddedAndRemoved()
        {
            database db = new database();
            int teacher = NewTeacher(db, Unique("Tóth Gábor"));
            int type = db.AddType(Unique("Óra"), Color.Green);
            int job = NewJob(db, type, teacher, 8, 9);
            // Joining twice, or a job that is not there, answers false and spoils nothing around it.
            Assert.False(db.JoinJob(job, teacher));
            Assert.False(db.JoinJob(int.MaxValue, teacher));
            // Committing after the two failed joins still keeps the job and its first join, as the
            // count of 1 below shows.
            db.Dispose(true);

            db = new database();
            Assert.Equal(1, db.JobCount(day, day.AddDays(1), teacher));
            Assert.True(db.DelFromJob(job, teacher));
            Assert.Equal(0, db.JobCount(day, day.AddDays(1), teacher));
            Assert.True(db.JoinJob(job, teacher));
            Assert.True(db.DelJob(job));
            Assert.Equal(0, db.JobCount(day, day.AddDays(1), teacher));
            db.Dispose(true);
        }

        [Fact]
        public void CopiesAreAddedAtTheirTimesAndRemovedInAPeriod()
        {
            database db = new database();
            int teacher = NewTeacher(db, Unique("Szabó Ilona"));
            int job = NewJob(db, db.AddType(Unique("Óra"), Color.Blue), teacher, 8, 9);
            Assert.True(db.AddCopy(job, day.AddDays(1).AddHours(8), day.AddDays(1).AddHours(9)));
            Assert.True(db.AddCopy(job, day.AddDays(2).AddHours(10), day.AddDays(2).AddHours(11)));
            db.Dispose(true);

            db = new database();
            var starts = db.GetAppointments(day, day.AddDays(3), teacher).Select(a => a.StartDate).OrderBy(d => d);
            Assert.Equal(new[] { day.AddHours(8), day.AddDays(1).AddHours(8), day.AddDays(2).AddHours(10) }, starts);
            // The copy on the second day falls between day and midnight two days later and is
            // removed. The original at 08:00 is inside that span too, but it stays. The copy at
            // 10:00 on the third day is past the end and stays as well. So three days count 2 jobs
            // and the first day counts 1.
            Assert.True(db.DelCopy(job, day, day.AddDays(2)));
            Assert.Equal(2, db.JobCount(day, day.AddDays(3), teacher));
            Assert.Equal(1, db.JobCount(day, day.AddDays(1), teacher));
            db.Dispose(true);
        }

        [Fact]
        public void FreeJobsJobCountAndFreeTeachersInAPeriod()
        {
            database db = new database();
            int busy = NewTeacher(db, Unique("Fekete Péter")), idle = NewTeacher(db, Unique("Fehér Anna"));
            string typeName = Unique("Óra");
            int type = db.AddType(typeName, Color.Red);
            int mine = NewJob(db, type, busy, 8, 9);
            // This job runs from 23:00 to 01:00 the next day; JobCount counts it, which gives 2
            // together with the 08:00 job.
            NewJob(db, type, busy, 23, 25);
            int free = db.AddJob(1, type, 1, "Helyettesítés", day.AddHours(10), day.AddHours(11));
            // It starts at 23:00 the day before, and the free-job list leaves it out, while the
            // 10:00 job is listed.
            int partly = db.AddJob(1, type, 1, "Helyettesítés", day.AddHours(-1), day.AddHours(1));

            var jobs = db.GetFreeJobs(day, day.AddDays(1), busy).Tables[0].Rows.Cast<DataRow>().ToList();
            Assert.Contains(jobs, r => (int)r["Azonosito"] == free && (string)r["Osszegzes"] == "Típus: " + typeName + " Megj.:Helyettesítés");
            Assert.DoesNotContain(jobs, r => (int)r["Azonosito"] == mine || (int)r["Azonosito"] == partly);
            Assert.Equal(2, db.JobCount(day, day.AddDays(1), busy));

            // busy is on the 08:00-09:00 job, so of the two teachers only idle is free then.
            var teachers = db.FreeTeachers(day.AddHours(8), day.AddHours(9)).Tables[0].Rows.Cast<DataRow>().Select(r => (int)r["Azonosito"]).ToList();
            Assert.Contains(idle, teachers);
            Assert.DoesNotContain(busy, teachers);
            db.Dispose(false);
        }

        [Fact]
        public void TeachersAreAddedOnceAndTheirPasswordAndRightsSet()
        {
            string name = Unique("Ősz Ődön");
            database db = new database();
            int teacher = NewTeacher(db, name);
            Assert.True(db.existTeacher(name));
            // A taken name is refused even with another password and rights.
            Assert.False(db.newTeacher(name, "masik", 1));
            db.SetPassword(teacher, "új jelszó");
            db.Setlaw(teacher, 5);
            Assert.Equal(5, db.GetTeachers().Tables[0].Rows.Cast<DataRow>().Single(r => (int)r["Azonosito"] == teacher)["Jogok"]);
            db.Dispose(true);

            // Reads the committed row over a plain SqlConnection on the same connection string,
            // showing that SetPassword stores the text exactly as given.
            using (SqlConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["Elfoglaltsag"].ConnectionString))
            {
                connection.Open();
                SqlCommand command = new SqlCommand("SELECT Jelszo FROM Tanarok WHERE Azonosito=" + teacher, connection);
                Assert.Equal("új jelszó", command.ExecuteScalar());
            }
        }
    }
}
