-- Attachment table of GPConnNet (mAttachmentTable): FileSave, FileExists, FileRetrieve and FileDelete.
CREATE TABLE IF NOT EXISTS ME240494 (
    Attachment_ID varchar(37) NOT NULL PRIMARY KEY,
    fileName varchar(255) NOT NULL,
    BinaryBlob bytea,
    MODIFDT timestamp NOT NULL
);
