-- Stand-in for the course platform's database: the quiz attempts table that CheckAttempts reads
-- and the Moodle stand-in (stubs/Servers) writes, with the account CheckAttempts signs in with.
CREATE DATABASE moodle;
CREATE USER 'mdluser'@'%' IDENTIFIED BY '<DB_PASSWORD>';
GRANT ALL ON moodle.* TO 'mdluser'@'%';
CREATE TABLE moodle.mdl45_quiz_attempts (
  id INT AUTO_INCREMENT PRIMARY KEY,
  quiz INT NOT NULL,
  userid INT NOT NULL,
  attempt INT NOT NULL,
  uniqueid INT NOT NULL UNIQUE,
  state VARCHAR(16) NOT NULL,
  sumgrades DECIMAL(10,5) NULL,
  timestart BIGINT NOT NULL DEFAULT 0,
  timefinish BIGINT NOT NULL DEFAULT 0
);
