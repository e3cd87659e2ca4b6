/*
 * Maps the business entities to PostgreSQL tables through EF Core. ConfigureConventions sets the
 * default column type for DateTime properties. OnModelCreating then places the form-structure
 * entities in the "form" schema and wires their foreign keys, the card self-reference and two
 * many-to-many joins. Forms, cards, questions and linker rules each hold a required form_set_id,
 * and cards can also nest under parent cards.
 */
using Microsoft.EntityFrameworkCore;

namespace Bio.Models;

/// <summary>
/// 业务库上下文。表单结构表在 "form" 模式下，其余在 public；target 模式下的宽表由 TargetSchemaService 在运行时创建。
/// </summary>
public partial class CubeDbContext : DbContext
{
    /// <summary>
    /// Provider and connection come from the options passed in, such as those from the factory
    /// registered with UseNpgsql.
    /// </summary>
    public CubeDbContext(DbContextOptions<CubeDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// The null! initializers only silence nullable warnings; the DbContext base class assigns
    /// these DbSet properties when the context is constructed.
    /// </summary>
    public virtual DbSet<form_form_set> form_form_set { get; set; } = null!;
    public virtual DbSet<form_form> form_form { get; set; } = null!;
    public virtual DbSet<form_card> form_card { get; set; } = null!;
    public virtual DbSet<form_question> form_question { get; set; } = null!;
    public virtual DbSet<form_linker_rule> form_linker_rule { get; set; } = null!;
    public virtual DbSet<form_project> form_project { get; set; } = null!;
    public virtual DbSet<table_definition> table_definition { get; set; } = null!;
    public virtual DbSet<column_definition> column_definition { get; set; } = null!;
    public virtual DbSet<sys_hospital> sys_hospital { get; set; } = null!;
    public virtual DbSet<sys_department> sys_department { get; set; } = null!;
    public virtual DbSet<sys_ward> sys_ward { get; set; } = null!;
    public virtual DbSet<sys_user> sys_user { get; set; } = null!;
    public virtual DbSet<sys_role> sys_role { get; set; } = null!;
    public virtual DbSet<sys_permission> sys_permission { get; set; } = null!;
    public virtual DbSet<sys_permission_data> sys_permission_data { get; set; } = null!;
    public virtual DbSet<sys_user_role_scope> sys_user_role_scope { get; set; } = null!;
    public virtual DbSet<sys_refresh_token> sys_refresh_token { get; set; } = null!;
    public virtual DbSet<sys_license> sys_license { get; set; } = null!;
    public virtual DbSet<event_type_definition> event_type_definition { get; set; } = null!;
    public virtual DbSet<patient> patient { get; set; } = null!;
    public virtual DbSet<patient_event> patient_event { get; set; } = null!;
    public virtual DbSet<patient_hospitalized> patient_hospitalized { get; set; } = null!;
    public virtual DbSet<followup_unique_patient_tag> followup_unique_patient_tag { get; set; } = null!;

    /// <summary>
    /// Explicit column types set later in OnModelCreating take precedence over this convention,
    /// which is how valid_from and valid_until end up with time zones.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // 代码写入 DateTime.Now 或 Kind 为 Unspecified 的时间，按不带时区的 timestamp 存储
        configurationBuilder.Properties<DateTime>().HaveColumnType("timestamp without time zone");
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<form_form_set>(entity =>
        {
            entity.ToTable("form_form_set", "form");
            // project_id is nullable, so the project link is optional; WithMany() without an
            // argument gives form_project no collection of sets.
            entity.HasOne(e => e.project).WithMany().HasForeignKey(e => e.project_id);
        });

        modelBuilder.Entity<form_form>(entity =>
        {
            entity.ToTable("form_form", "form");
            // form_set_id is a non-nullable Guid, so this relationship is required, and by EF
            // Core's default deleting a set cascades to its forms. The same holds for cards,
            // questions and linker rules below. HasOne<form_form_set>() without a lambda leaves
            // the child with no navigation back to its set.
            entity.HasOne<form_form_set>().WithMany(s => s.form_form).HasForeignKey(e => e.form_set_id);
        });

        modelBuilder.Entity<form_card>(entity =>
        {
            entity.ToTable("form_card", "form");
            entity.HasOne(e => e.form).WithMany(f => f.form_card).HasForeignKey(e => e.form_id);
            // A null parent_id marks a top-level card; Inverseparent holds only the direct
            // children, not deeper descendants.
            entity.HasOne(e => e.parent).WithMany(p => p.Inverseparent).HasForeignKey(e => e.parent_id);
            entity.HasOne<form_form_set>().WithMany(s => s.form_card).HasForeignKey(e => e.form_set_id);
        });

        modelBuilder.Entity<form_question>(entity =>
        {
            entity.ToTable("form_question", "form");
            entity.HasOne(e => e.card).WithMany(c => c.form_question).HasForeignKey(e => e.card_id);
            entity.HasOne<form_form_set>().WithMany(s => s.form_question).HasForeignKey(e => e.form_set_id);
        });

        modelBuilder.Entity<form_linker_rule>(entity =>
        {
            entity.ToTable("form_linker_rule", "form");
            entity.HasOne<form_form_set>().WithMany(s => s.form_linker_rule).HasForeignKey(e => e.formset_id);
        });

        modelBuilder.Entity<form_project>(entity =>
        {
            entity.ToTable("form_project", "form");
            entity.HasOne(e => e.ward).WithMany().HasForeignKey(e => e.ward_id);
        });

        modelBuilder.Entity<column_definition>()
            .HasOne(e => e.table).WithMany(t => t.column_definition).HasForeignKey(e => e.table_id);

        modelBuilder.Entity<sys_ward>()
            .HasOne(e => e.department).WithMany().HasForeignKey(e => e.department_id);

        modelBuilder.Entity<sys_department>()
            .HasOne(e => e.hospital).WithMany().HasForeignKey(e => e.hospital_id);

        // This many-to-many uses a shared join entity named sys_user_role. EF Core creates its two
        // foreign keys and composite key itself, so no CLR class exists for the join.
        modelBuilder.Entity<sys_user>()
            .HasMany(e => e.role).WithMany(r => r.user).UsingEntity("sys_user_role");

        // The same pattern joins roles to permissions through sys_role_permission.
        modelBuilder.Entity<sys_role>()
            .HasMany(e => e.permission).WithMany(p => p.role).UsingEntity("sys_role_permission");

        // role_id is a non-nullable Guid, so the relationship is required even though the
        // navigation is declared nullable.
        modelBuilder.Entity<sys_permission_data>()
            .HasOne(e => e.role).WithMany().HasForeignKey(e => e.role_id);

        modelBuilder.Entity<sys_user_role_scope>(entity =>
        {
            entity.HasOne(e => e.role).WithMany().HasForeignKey(e => e.role_id);
            // 有效期与 UTC 时间比较
            entity.Property(e => e.valid_from).HasColumnType("timestamp with time zone");
            entity.Property(e => e.valid_until).HasColumnType("timestamp with time zone");
        });
    }
}
