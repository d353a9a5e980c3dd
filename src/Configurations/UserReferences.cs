using Microsoft.EntityFrameworkCore;

namespace obnora.Configurations;

// The stored procedure that UserRepo.DeleteUser calls: every column that refers to the deleted user
// (foreign keys to "Users"."Id") is pointed at the user who takes over. A column where the move would
// break a unique key (one row per user, as UserSettings) keeps the deleted user's rows.
public static class UserReferences
{
    /// <summary>
    /// CREATE OR REPLACE lets this run on every start. Each column's UPDATE sits in its own BEGIN
    /// ... EXCEPTION block, so a unique violation undoes only that column's UPDATE and the loop
    /// goes on; any other error ends the call. Only foreign keys in current_schema() that target
    /// "Users"."Id" are found.
    /// </summary>
    public static void CreateReassignProcedure(DatabaseContext context) => context.Database.ExecuteSqlRaw("""
        CREATE OR REPLACE PROCEDURE reassign_user_references(deleted_user_id uuid, reassigned_user_id uuid, reassigned_user_role_id uuid)
        LANGUAGE plpgsql AS $$
        DECLARE r record;
        BEGIN
            FOR r IN
                SELECT kcu.table_name, kcu.column_name
                FROM information_schema.table_constraints tc
                JOIN information_schema.key_column_usage kcu ON kcu.constraint_name = tc.constraint_name AND kcu.table_schema = tc.table_schema
                JOIN information_schema.constraint_column_usage ccu ON ccu.constraint_name = tc.constraint_name AND ccu.table_schema = tc.table_schema
                WHERE tc.constraint_type = 'FOREIGN KEY' AND tc.table_schema = current_schema()
                  AND ccu.table_name = 'Users' AND ccu.column_name = 'Id'
            LOOP
                BEGIN
                    EXECUTE format('UPDATE %I SET %I = $1 WHERE %I = $2', r.table_name, r.column_name, r.column_name)
                        USING reassigned_user_id, deleted_user_id;
                EXCEPTION WHEN unique_violation THEN NULL;
                END;
            END LOOP;
        END $$;
        """);
}
