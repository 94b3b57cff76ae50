-- The timetable's database: tables, views, procedures (functions) and the function FJobCount, in schema dbo.
create schema dbo;
set search_path = dbo;

create table Tanarok (
    Azonosito int generated always as identity primary key,
    Nev text not null,
    Jelszo text,
    Jogok int not null default 0
);

create table ElfoglaltsagTipusok (
    Azonosito int generated always as identity primary key,
    Nev text not null,
    Szin text not null
);

create table Tantargyak (
    Azonosito int generated always as identity primary key,
    Nev text not null
);

create table EvfolyamCsoportok (
    Azonosito int generated always as identity primary key,
    Csoportszam text not null
);

create table Elfoglaltsagok (
    Azonosito int generated always as identity primary key,
    Tantargy int not null references Tantargyak,
    Tipus int not null references ElfoglaltsagTipusok,
    Csoport int not null references EvfolyamCsoportok,
    Megjegyzes text,
    Kezdet timestamp not null,
    Veg timestamp not null
);

create table TanarElfoglaltsagok (
    Tanar int references Tanarok,
    Elfoglaltsag int references Elfoglaltsagok on delete cascade,
    primary key (Tanar, Elfoglaltsag)
);

insert into Tantargyak (Nev) values ('Matek'), ('Fizika');
insert into EvfolyamCsoportok (Csoportszam) values ('9.A'), ('10.B');

create view vElfoglaltsagok as
select e.Azonosito as ElfoglaltsagAzonosito, t.Azonosito, t.Nev, tt.Nev as TantargyNev, cs.Csoportszam as EvfolyamCsoportszam,
       ti.Nev as ElfoglaltsagTipus, e.Megjegyzes, ti.Szin, e.Kezdet, e.Veg
from Elfoglaltsagok e
join Tantargyak tt on tt.Azonosito = e.Tantargy
join EvfolyamCsoportok cs on cs.Azonosito = e.Csoport
join ElfoglaltsagTipusok ti on ti.Azonosito = e.Tipus
left join TanarElfoglaltsagok te on te.Elfoglaltsag = e.Azonosito
left join Tanarok t on t.Azonosito = te.Tanar;

create view vElfok as
select e.Azonosito, ti.Nev as ElfoglaltsagTipus, e.Megjegyzes, e.Kezdet, e.Veg
from Elfoglaltsagok e join ElfoglaltsagTipusok ti on ti.Azonosito = e.Tipus;

create view vTanElf as
select Tanar as TanAz, Elfoglaltsag as ElfAz from TanarElfoglaltsagok;

-- AddType(nev, szin)
create function AddType(text, text) returns int language sql as
$$ insert into ElfoglaltsagTipusok (Nev, Szin) values ($1, $2) returning Azonosito $$;

-- jobTypeIsExists(typeName)
create function jobTypeIsExists(text) returns int language sql as
$$ select case when exists (select 1 from ElfoglaltsagTipusok where Nev = $1) then 1 else 0 end $$;

-- AddJob(subject, type, group, comment, StartDate, EndDate)
create function AddJob(int, int, int, text, timestamp, timestamp) returns int language sql as
$$ insert into Elfoglaltsagok (Tantargy, Tipus, Csoport, Megjegyzes, Kezdet, Veg) values ($1, $2, $3, $4, $5, $6) returning Azonosito $$;

-- DelJob(job): its teachers' links go with it
create function DelJob(int) returns void language sql as
$$ delete from Elfoglaltsagok where Azonosito = $1 $$;

-- JoinJob(job, teacher): a teacher already on the job adds nothing
create function JoinJob(int, int) returns void language sql as
$$ insert into TanarElfoglaltsagok (Tanar, Elfoglaltsag) values ($2, $1) on conflict do nothing $$;

-- DelFromJob(job, teacher)
create function DelFromJob(int, int) returns void language sql as
$$ delete from TanarElfoglaltsagok where Elfoglaltsag = $1 and Tanar = $2 $$;

-- AddCopy(job, start, end): the same job, with its teachers, at another time
create function AddCopy(int, timestamp, timestamp) returns void language sql as
$$ with uj as (
       insert into Elfoglaltsagok (Tantargy, Tipus, Csoport, Megjegyzes, Kezdet, Veg)
       select Tantargy, Tipus, Csoport, Megjegyzes, $2, $3 from Elfoglaltsagok where Azonosito = $1
       returning Azonosito)
   insert into TanarElfoglaltsagok (Tanar, Elfoglaltsag)
   select te.Tanar, uj.Azonosito from uj, TanarElfoglaltsagok te where te.Elfoglaltsag = $1 $$;

-- DelCopy(job, start, end): the other jobs like it lying wholly inside [start, end]
create function DelCopy(int, timestamp, timestamp) returns void language sql as
$$ delete from Elfoglaltsagok m using Elfoglaltsagok e
   where e.Azonosito = $1 and m.Azonosito <> $1 and m.Tantargy = e.Tantargy and m.Tipus = e.Tipus
     and m.Csoport = e.Csoport and m.Megjegyzes is not distinct from e.Megjegyzes and m.Kezdet >= $2 and m.Veg <= $3 $$;

-- FJobCount(start, stop, teacher): the teacher's jobs overlapping the period
create function FJobCount(timestamp, timestamp, int) returns int language sql as
$$ select count(*)::int from TanarElfoglaltsagok te join Elfoglaltsagok e on e.Azonosito = te.Elfoglaltsag
   where te.Tanar = $3 and e.Kezdet < $2 and e.Veg > $1 $$;

-- JobCount(start, stop, teacher)
create function JobCount(timestamp, timestamp, int) returns int language sql as
$$ select FJobCount($1, $2, $3) $$;

-- existTeacher(name)
create function existTeacher(text) returns int language sql as
$$ select count(*)::int from Tanarok where Nev = $1 $$;

-- newTeacher(nev, jelszo, jogok)
create function newTeacher(text, text, int) returns void language sql as
$$ insert into Tanarok (Nev, Jelszo, Jogok) values ($1, $2, $3) $$;

-- SetPassword(tanar, jelszo)
create function SetPassword(int, text) returns void language sql as
$$ update Tanarok set Jelszo = $2 where Azonosito = $1 $$;

-- Setlaw(tanar, law)
create function Setlaw(int, int) returns void language sql as
$$ update Tanarok set Jogok = $2 where Azonosito = $1 $$;
