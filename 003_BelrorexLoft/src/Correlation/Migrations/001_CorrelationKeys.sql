-- Correlation keys extracted per message (PostgresCorrelationRepository); joined to messages
-- and interfaces on message_id and interface_id.
CREATE TABLE IF NOT EXISTS correlation_keys (
    message_id           uuid PRIMARY KEY,
    patient_id           text,
    account_number       text,
    control_id           text,
    additional_keys_json jsonb
);
CREATE INDEX IF NOT EXISTS idx_correlation_keys_patient ON correlation_keys (patient_id);
CREATE INDEX IF NOT EXISTS idx_correlation_keys_account ON correlation_keys (account_number);
CREATE INDEX IF NOT EXISTS idx_correlation_keys_control ON correlation_keys (control_id);
