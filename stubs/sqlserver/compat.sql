-- T-SQL compatibility for the SQL Server stand-in: '+' joins strings, NULL when either side is NULL.
create operator public.+ (leftarg = text, rightarg = text, function = textcat);
