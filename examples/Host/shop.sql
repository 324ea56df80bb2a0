CREATE TABLE customers (id INTEGER PRIMARY KEY AUTOINCREMENT, name VARCHAR(50) NOT NULL, email VARCHAR(100), born DATE);
CREATE TABLE orders (id INTEGER PRIMARY KEY AUTOINCREMENT, customer_id INTEGER NOT NULL, amount NUMERIC(10,2), note TEXT);
INSERT INTO customers (name, email) VALUES ('Ann', 'ann@example.com');
