-- Stage events kept by PostgresStageCorrelator: one row per interface, control id and stage.
CREATE TABLE IF NOT EXISTS stage_events (
    interface_id    text NOT NULL,
    control_id      text NOT NULL,
    stage           text NOT NULL,
    observed_at     timestamptz NOT NULL,
    source_type     text NOT NULL,
    correlation_key jsonb NOT NULL,
    metadata        jsonb NOT NULL,
    PRIMARY KEY (interface_id, control_id, stage)
);
